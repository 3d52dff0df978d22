/*
 * Refreshes the login token through one shared path, whether the refresh is triggered by a
 * rejected request or comes ahead of session expiry. TryReuseRotatedOrInFlightAsync tells a caller
 * whether the key has already changed or a refresh is running. RefreshAsync gives concurrent
 * callers the same running task, and RefreshCoreAsync holds a one-slot semaphore so its token
 * calls do not overlap. RefreshIfNeeded schedules a single background refresh, which waits,
 * rechecks the expiry window and then goes through RefreshAsync.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DalroTia.Resources.Interface;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DalroTia.Resources.Helper;

/// <summary>
/// Serialized token refresh. Concurrent callers share the same in-flight refresh
/// and reuse the outcome: after a session_key rotation, retries are skipped when
/// the credential snapshot already changed. Proactive refresh runs only in the
/// last week before session expiry and is delayed.
/// </summary>
public static class TokenRefresher
{
    private static readonly SemaphoreSlim RefreshLock = new(1, 1);
    private static readonly object ProactiveSync = new();
    /// <summary>
    /// The refresh currently running, or null; it is cleared when that refresh completes, so the
    /// next RefreshAsync starts a new one.
    /// </summary>
    private static Task<bool> _inFlight;
    /// <summary>
    /// True while a proactive refresh is pending or running; guarded by ProactiveSync.
    /// </summary>
    private static bool _proactiveScheduled;

    /// <summary>One week refresh window before uid_v2.exp.</summary>
    private const long PreRefreshWindowSeconds = 7 * 24 * 60 * 60;
    /// <summary>Delay before a proactive refresh runs.</summary>
    private const int ProactiveDelayMs = 5_000;

    public static bool IsSessionInvalid(string responseContent)
    {
        // Empty or non-JSON bodies count as a valid session, because parse failures return false.
        if (string.IsNullOrEmpty(responseContent))
        {
            return false;
        }
        try
        {
            var message = JObject.Parse(responseContent)["msg"]?.ToString() ?? "";
            return IsSessionInvalidMessage(message);
        }
        catch
        {
            return false;
        }
    }

    public static bool IsSessionInvalidMessage(string message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return false;
        }
        var lower = message.ToLowerInvariant();
        // Both words must appear, in any case: "Invalid session_key" matches, while "session
        // expired" does not.
        return lower.Contains("session_key") && lower.Contains("invalid");
    }

    /// <summary>
    /// Returns true when the caller should retry with the new session_key, the
    /// in-flight refresh result when one is running, and null otherwise.
    /// </summary>
    public static async Task<bool?> TryReuseRotatedOrInFlightAsync(string keyAtSend)
    {
        // A non-empty current key that differs from the key sent means the key was already
        // rotated, so the caller can retry at once.
        var current = SessionStore.GetCredentialSnapshot()?.SessionKey;
        if (!string.IsNullOrEmpty(current) &&
            !string.Equals(current, keyAtSend, StringComparison.Ordinal))
        {
            return true;
        }
        // The field is copied to a local first, so it being cleared meanwhile cannot lead to
        // awaiting null.
        var snapshot = _inFlight;
        if (snapshot is not null)
        {
            return await snapshot;
        }
        return null;
    }

    public static async Task<bool> RefreshAsync()
    {
        if (_inFlight is not null)
        {
            return await _inFlight;
        }

        // The finally clears the field once the shared task has been awaited.
        _inFlight = RefreshCoreAsync();
        try
        {
            return await _inFlight;
        }
        finally
        {
            _inFlight = null;
        }
    }

    private static async Task<bool> RefreshCoreAsync()
    {
        await RefreshLock.WaitAsync();
        try
        {
            // With no user or session key there is nothing to refresh, so it returns false without
            // calling the server.
            if (App.GlobalVariable.UserInfo is null || string.IsNullOrEmpty(SessionStore.SessionKey))
            {
                return false;
            }
            var json = await MbpInterface.User_tokenAsync();
            var result = JsonOperation.DeserializeObject<CodeMsgModel>(json);
            // Any code other than 1, or a body that deserializes to null, leaves the stored
            // session unchanged.
            if (result?.code != 1)
            {
                return false;
            }
            SessionStore.UpdateFromTokenResponse(json);
            return true;
        }
        catch (Exception ex)
        {
            // Failures are logged and reported as false rather than thrown.
            AppLogger.Warning($"TokenRefresher.Refresh failed: {ex.Message}", nameof(TokenRefresher));
            return false;
        }
        finally
        {
            RefreshLock.Release();
        }
    }

    public static void RefreshIfNeeded()
    {
        // A cheap check before taking the lock; the window is checked again after the delay.
        if (!IsInPreRefreshWindow())
        {
            return;
        }
        lock (ProactiveSync)
        {
            if (_proactiveScheduled)
            {
                return;
            }
            _proactiveScheduled = true;
        }
        // Fire and forget: the task's finally clears the flag, so a later call can schedule again.
        _ = RefreshIfNeededAsync();
    }

    private static async Task RefreshIfNeededAsync()
    {
        try
        {
            await Task.Delay(ProactiveDelayMs);
            if (!IsInPreRefreshWindow())
            {
                return;
            }

            AppLogger.Warning($"TokenRefresher proactive refresh, exp={SessionStore.UidV2Exp}", nameof(TokenRefresher));
            await RefreshAsync();
        }
        finally
        {
            lock (ProactiveSync)
            {
                _proactiveScheduled = false;
            }
        }
    }

    private static bool IsInPreRefreshWindow()
    {
        if (App.GlobalVariable.UserInfo is null ||
            string.IsNullOrEmpty(SessionStore.SessionKey) ||
            SessionStore.UidV2Exp <= 0)
        {
            return false;
        }
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Example: with exp 1,000,000 the window opens at 1,000,000 − 604,800 = 395,200 and stays
        // open past exp, so an already expired session also qualifies.
        return now >= SessionStore.UidV2Exp - PreRefreshWindowSeconds;
    }
}
