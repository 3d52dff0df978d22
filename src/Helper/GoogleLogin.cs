/*
 * Runs a desktop OAuth 2.0 authorization-code sign-in with PKCE against Google, using a loopback
 * redirect. HandleRedirect takes a free loopback port, starts an HttpListener on it, opens the
 * consent page in the browser and waits for one redirect request. It answers that request with an
 * HTML page and stops the listener, then checks the returned state and trades the code for tokens.
 * The token response comes back as a string dictionary, or null when the exchange fails.
 * UserinfoCall is a separate step that uses an access token to fill a UserInfo.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace DalroTia.Resources.Helper
{
    public class GoogleLogin
    {
        /// <summary>
        /// These static initializers read the server variables when the type is first used, so
        /// those values must be loaded before any GoogleLogin member is touched.
        /// </summary>
        private static string AuthorizationEndpoint = "https://accounts.google.com/o/oauth2/v2/auth";
        private static string ClientSecret = App.GlobalVariable.ServerVariable.google_ClientSecret;
        private static string ClientID = App.GlobalVariable.ServerVariable.google_ClientID;
        private static string ServerClientID = App.GlobalVariable.ServerVariable.google_ServerClientID;
        /// <summary>
        /// Returns the token endpoint's JSON fields, or null when the exchange request fails; an
        /// error, missing field or state mismatch in the redirect throws instead.
        /// </summary>
        public static async Task<Dictionary<string, string>> HandleRedirect(Action? onBrowserOpened = null)
        {
            /*          Creates an HttpListener to listen for requests on that redirect URI.
                        Creates the OAuth 2.0 authorization request URI.
                        Opens the request URI in the browser, which results in the user being prompted to log in and authorize access.

                        If the user approves access, the request succeeds and the response contains an authorization code which can be exchange with access_token. */

            var state = RandomDataBase64url(32);//CSRF token for preventing CSRF attacks
            // 32 random bytes encode to 43 base64url characters, which meets the PKCE minimum
            // verifier length.
            var code_verifier = RandomDataBase64url(32);//PKCE for native and mobile application
            // The challenge is base64url(SHA-256(verifier)) with method S256; the token endpoint
            // recomputes it from the verifier sent in PerformCodeExchange.
            var code_challenge = Base64urlencodeNoPadding(Sha256(code_verifier));
            const string code_challenge_method = "S256";
            // Port 0 probing gives a port the OS reports as free on 127.0.0.1.
            var redirectURI = string.Format("http://{0}:{1}/", IPAddress.Loopback, GetRandomUnusedPort());

            // Creates an HttpListener to listen for requests on that redirect URI.
            var httpListtener = new HttpListener();
            // HttpListener prefixes must end in "/", which the format string supplies.
            httpListtener.Prefixes.Add(redirectURI);
            httpListtener.Start();

            // UseShellExecute makes the OS open the URL in the default browser; the scope asks for
            // email and profile, and the state value is checked again in ContentCheck.
            Process.Start(new ProcessStartInfo($"{AuthorizationEndpoint}?response_type=code&scope=https://www.googleapis.com/auth/userinfo.email%20profile&redirect_uri={Uri.EscapeDataString(redirectURI)}&client_id={ClientID}&state={state}&code_challenge={code_challenge}&code_challenge_method={code_challenge_method}") { UseShellExecute = true });
            // Called after the browser launch and before waiting for the redirect.
            onBrowserOpened?.Invoke();

            //Waits for the OAuth authorization response.
            var context = await httpListtener.GetContextAsync();

            //HTML content in the response to that request
            BrowserNavigation(context, httpListtener);

            // ContentCheck runs after the HTML reply is already sent, so the browser shows the
            // same page even when the response is rejected.
            return await PerformCodeExchange(ContentCheck(context, state), code_verifier, redirectURI);
        }
        /// <summary>
        /// Sends a fixed page that refreshes to the home page after 3 seconds. The write is not
        /// awaited; its continuation closes the output and stops the listener, so only the first
        /// redirect request is served.
        /// </summary>
        private static void BrowserNavigation(HttpListenerContext context, HttpListener http)
        {
            var response = context.Response;
            var responseString = "<html><title>Return DalroTia</title>" +
                "<head><meta http-equiv='refresh' content='3;url=" + App.GlobalVariable.ServerVariable.url_homePage + "'></head><body>" +
                "If you log in successfully, you will return to the application automatically. " +
                "<br>If not, please click the taskbar to switch.<br>After 3 seconds, it will automatically return to the DalroTia homepage.</body></html>";
            var buffer = System.Text.Encoding.UTF8.GetBytes(responseString);
            // Setting the length before writing tells the browser where the body ends.
            response.ContentLength64 = buffer.Length;
            var responseOutput = response.OutputStream;
            responseOutput.WriteAsync(buffer, 0, buffer.Length).ContinueWith(task =>
            {
                responseOutput.Close();
                http.Stop();
                Console.WriteLine("HTTP server stopped.");
            });
        }
        /// <summary>
        /// Checks in order: an "error" parameter, then the presence of both code and state, then
        /// that state equals the value sent; it returns the code.
        /// </summary>
        private static string ContentCheck(HttpListenerContext context, string state)
        {
            if (context.Request.QueryString.Get("error") != null)
            {
                // The tripled braces print literal braces, so error=access_denied gives "OAuth
                // authorization error: {access_denied}.".
                throw new Exception($"OAuth authorization error: {{{context.Request.QueryString.Get("error")}}}.");
            }
            if (context.Request.QueryString.Get("code") == null
                || context.Request.QueryString.Get("state") == null)
            {
                throw new Exception("Malformed authorization response. " + context.Request.QueryString);
            }

            var code = context.Request.QueryString.Get("code");
            var incoming_state = context.Request.QueryString.Get("state");

            //Checks the returned State parameter, and ensures that it matches what was returned with the authorization request.
            if (incoming_state != state)
            {
                throw new Exception($"Received request with invalid state ({{{incoming_state}}}).");
            }
            return code;
        }
        /// <summary>
        /// Binding to port 0 lets the OS pick a free port, which is read back before the listener
        /// is released.
        /// </summary>
        private static int GetRandomUnusedPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
        /// <summary>
        /// Posts the code, verifier, client secret and audience as a form body; only the redirect
        /// URI is escaped. A WebException is written to Debug and gives null, while other
        /// exceptions propagate.
        /// </summary>
        private static async Task<Dictionary<string, string>?> PerformCodeExchange(string code, string code_verifier, string redirectURI)
        {
            var tokenRequestURI = "https://www.googleapis.com/oauth2/v4/token";
            var tokenRequestBody = $"code={code}&redirect_uri={Uri.EscapeDataString(redirectURI)}&client_id={ClientID}&code_verifier={code_verifier}&client_secret={ClientSecret}&scope=&grant_type=authorization_code&audience={ServerClientID}";

            var tokenRequest = (HttpWebRequest)WebRequest.Create(tokenRequestURI);
            tokenRequest.Method = "POST";
            tokenRequest.ContentType = "application/x-www-form-urlencoded";
            tokenRequest.Accept = "Accept=text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
            byte[] _byteVersion = Encoding.ASCII.GetBytes(tokenRequestBody);
            tokenRequest.ContentLength = _byteVersion.Length;
            var stream = await tokenRequest.GetRequestStreamAsync();
            await stream.WriteAsync(_byteVersion, 0, _byteVersion.Length);
            // Closing the request stream finishes the body before the response is requested.
            stream.Close();

            try
            {
                using (var reader = new StreamReader((await tokenRequest.GetResponseAsync()).GetResponseStream()))
                {
                    var tokenEndpointDecoded = await reader.ReadToEndAsync();
                    return JsonOperation.DeserializeObject<Dictionary<string, string>>(tokenEndpointDecoded);
                }
            }
            catch (WebException ex)
            {
                Debug.WriteLine($"Token exchange failed: {ex.Status} {ex.Message}");
                // ProtocolError means the server replied with an error status, so its body is read
                // and written to Debug.
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    var response = ex.Response as HttpWebResponse;
                    if (response != null)
                    {
                        using (var reader = new StreamReader(response.GetResponseStream()))
                        {
                            var responseText = await reader.ReadToEndAsync();
                            Debug.WriteLine(responseText);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A synchronous GET with a bearer token, deserialized with DataContractJsonSerializer; a
        /// failing request throws to the caller.
        /// </summary>
        public static UserInfo UserinfoCall(string access_token)
        {
            var userinfoRequestURI = "https://www.googleapis.com/oauth2/v3/userinfo";
            var userinfoRequest = (HttpWebRequest)WebRequest.Create(userinfoRequestURI);
            userinfoRequest.Method = "GET";
            // Headers.Add accepts a single "Name: value" string.
            userinfoRequest.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));
            userinfoRequest.ContentType = "application/x-www-form-urlencoded";
            userinfoRequest.Accept = "Accept=text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";

            using (var stream = userinfoRequest.GetResponse().GetResponseStream())
            {
                return Deserialize<UserInfo>(stream);
            }
        }

        /// <summary>
        /// Returns default for a null stream instead of throwing.
        /// </summary>
        private static T? Deserialize<T>(Stream json)
        {
            return json == null ? default : (T?)CreateSerializer(typeof(T)).ReadObject(json);
        }

        private static DataContractJsonSerializer CreateSerializer(Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }
            //Set Date formate and pretty print. 
            var settings = new DataContractJsonSerializerSettings { DateTimeFormat = new DateTimeFormat("yyyy-MM-dd'T'HH:mm:ss.fffK") };
            return new DataContractJsonSerializer(type, settings);
        }

        /// <summary>
        /// Fills the buffer from a cryptographic RNG and base64url-encodes it, so 32 bytes give 43
        /// characters.
        /// </summary>
        private static string RandomDataBase64url(uint length)
        {
            var rng = new RNGCryptoServiceProvider();
            var bytes = new byte[length];
            rng.GetBytes(bytes);
            return Base64urlencodeNoPadding(bytes);
        }

        private static byte[] Sha256(string inputStirng)
        {
            // The input is base64url text, so ASCII encoding keeps every character.
            var bytes = Encoding.ASCII.GetBytes(inputStirng);
            var sha256 = new SHA256Managed();
            return sha256.ComputeHash(bytes);
        }

        /// <summary>
        /// Base64 to base64url without padding: bytes FB FF give "+/8=", which becomes "-_8".
        /// </summary>
        private static string Base64urlencodeNoPadding(byte[] buffer)
        {
            var base64 = Convert.ToBase64String(buffer);
            //Converts base64 to base64url.
            base64 = base64.Replace("+", "-");
            base64 = base64.Replace("/", "_");
            //Strips padding.
            base64 = base64.Replace("=", "");
            return base64;
        }
    }

    /// <summary>
    /// Data-contract mapping for the userinfo JSON; any field missing from the response leaves its
    /// property null.
    /// </summary>
    [DataContract]
    public class UserInfo
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "kind")]
        public string Kind { get; set; }

        [DataMember(Name = "email")]
        public string Email { get; set; }

        [DataMember(Name = "picture")]
        public string Picture { get; set; }

        [DataMember(Name = "locale")]
        public string Locale { get; set; }

        [DataMember(Name = "family_name")]
        public string FamilyName { get; set; }

        [DataMember(Name = "given_name")]
        public string GivenName { get; set; }

        /// <summary>
        /// The account's "sub" identifier is mapped to Id.
        /// </summary>
        [DataMember(Name = "sub")]
        public string Id { get; set; }

        [DataMember(Name = "profile")]
        public string Profile { get; set; }

        [DataMember(Name = "gender")]
        public string Gender { get; set; }
    }
}
