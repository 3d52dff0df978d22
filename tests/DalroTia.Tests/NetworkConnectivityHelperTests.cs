/*
 * Covers NetworkConnectivityHelper's static state and its error checks. A proxy failure sets
 * PreferDirectConnection and raises NetworkGeneration, and the classifiers tell proxy errors and
 * transient connection errors apart from other failures.
 */
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using DalroTia.Resources.Helper;
using Xunit;

namespace DalroTia.Tests;

public class NetworkConnectivityHelperTests
{
    // A request that failed on an unusable local proxy makes the retries go direct; only the
    // first such failure is logged and counts as a network change (IFHandle's retry loop).
    [Fact]
    public void ProxyFailureSwitchesToDirectConnectionOnce()
    {
        var log = new List<string>();
        // Log is replaced by a list so the test can count the lines the helper writes.
        NetworkConnectivityHelper.Log = log.Add;
        var failure = new HttpRequestException("Connection refused (127.0.0.1:7890)",
            new SocketException((int)SocketError.ConnectionRefused));
        var generation = NetworkConnectivityHelper.NetworkGeneration;

        Assert.True(NetworkConnectivityHelper.IsProxyRelatedError(null, new HttpRequestException("x", failure)));
        NetworkConnectivityHelper.MarkProxyUnusable(failure.Message);
        NetworkConnectivityHelper.MarkProxyUnusable(failure.Message);

        Assert.True(NetworkConnectivityHelper.PreferDirectConnection);
        // The second, identical call adds neither a generation nor a log line.
        Assert.Equal(generation + 1, NetworkConnectivityHelper.NetworkGeneration);
        Assert.Equal("Prefer direct connection after proxy failure: Connection refused (127.0.0.1:7890)", Assert.Single(log));
    }

    [Fact]
    public void OnlyAFailureNamingAProxyEndpointIsAProxyError()
    {
        // A refusal naming a host on port 443 is not a proxy error, and neither is a timeout
        // naming :7890. A message in Chinese ending in :10809 is one. The word "proxy" alone in an
        // inner message is not enough.
        Assert.False(NetworkConnectivityHelper.IsProxyRelatedError("Connection refused (api.test:443)"));
        Assert.False(NetworkConnectivityHelper.IsProxyRelatedError("timeout via :7890"));
        Assert.True(NetworkConnectivityHelper.IsProxyRelatedError("由于目标计算机积极拒绝，无法连接。 :10809"));
        Assert.False(NetworkConnectivityHelper.IsProxyRelatedError("Unauthorized", new HttpRequestException("proxy refused")));
        Assert.False(NetworkConnectivityHelper.IsProxyRelatedError(null));
    }

    [Fact]
    public void ConnectionTroubleIsTransientButAServerAnswerIsNot()
    {
        Assert.True(NetworkConnectivityHelper.IsTransientNetworkError(null, new HttpRequestException("An error occurred while sending the request.", new IOException("Connection reset by peer"))));
        // A message with an HTTP status is a server answer and not transient; a blank message is
        // not transient either.
        Assert.False(NetworkConnectivityHelper.IsTransientNetworkError("Request failed with status code NotFound"));
        Assert.False(NetworkConnectivityHelper.IsTransientNetworkError(" "));
    }
}
