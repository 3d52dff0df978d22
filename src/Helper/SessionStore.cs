    /*
     * Keeps the signed-in session (session key, sk_ver, an expiry in Unix seconds and a cached
     * user) in static memory and mirrors it into one protected account.dat under the roaming
     * directory. Load must run after App.GlobalVariable is set up. It decrypts account.dat, or,
     * when that file is absent, migrates session.dat, session_meta.json and interface-cache
     * entries into it, and it clears everything when either path throws. Login, token-refresh and
     * user-info updates change memory first and then call PersistAccount, which writes a temp file
     * and moves it over account.dat. The public methods take SyncRoot, so a snapshot sees a key
     * and sk_ver from the same update.
     */
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using DalroTia.Resources.Models;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    namespace DalroTia.Resources.Helper
    {
        /// <summary>会话状态：内存保存，并加密落盘。</summary>
        public static class SessionStore
        {
            /// <summary>
            /// Returned by AppSkey whenever the server variable's app_skey is null, empty or
            /// whitespace.
            /// </summary>
            private const string DefaultAppSkey = "YOUR_APP_SKEY";

            /// <summary>
            /// Taken by every public method of this class; the private helpers are only called
            /// while it is already held.
            /// </summary>
            private static readonly object SyncRoot = new object();
            /// <summary>
            /// Passed to both ProtectString and TryUnprotectString, so account.dat is written and
            /// read with the same value.
            /// </summary>
            private const string AccountProtectionPurpose = "AccountState";

            /// <summary>
            /// Recomputed from RoamingPath on each access, so all paths below follow that
            /// variable's value at call time.
            /// </summary>
            private static string SessionDir => App.GlobalVariable.RoamingPath;
            private static string AccountPath => Path.Combine(SessionDir, "account.dat");
            /// <summary>
            /// session.dat and session_meta.json are read only during migration and are removed by
            /// DeleteLegacyFiles.
            /// </summary>
            private static string LegacySessionKeyPath => Path.Combine(SessionDir, "session.dat");
            private static string LegacyMetaPath => Path.Combine(SessionDir, "session_meta.json");

            /// <summary>服务端未下发 app_skey 时使用默认值。</summary>
            public static string AppSkey => string.IsNullOrWhiteSpace(App.GlobalVariable.ServerVariable.app_skey)
                ? DefaultAppSkey
                : App.GlobalVariable.ServerVariable.app_skey;

            /// <summary>
            /// Immutable pair returned by GetCredentialSnapshot, so a caller signing a request gets
            /// a key and sk_ver taken together.
            /// </summary>
            public sealed class SessionCredential
            {
                public string SessionKey { get; init; } = "";
                public string? SkVer { get; init; }
            }

            /// <summary>
            /// Null when signed out. ApplyCredential sets SessionKey and SkVer together, and a
            /// blank key nulls both.
            /// </summary>
            public static string? SessionKey { get; private set; }
            public static string? SkVer { get; private set; }

            /// <summary>
            /// Expiry in Unix seconds, where 0 means unset. Non-positive values are replaced with
            /// now plus 30 days (30 × 24 × 3600 = 2,592,000 seconds) by ApplySessionFields and
            /// FillMissingSessionFields.
            /// </summary>
            public static long UidV2Exp { get; private set; }

            /// <summary>
            /// PersistUserInfo, TryLoadCachedUser, PersistAccount and ApplyAccount all copy through
            /// CloneUser, so callers outside the class never hold this instance.
            /// </summary>
            private static UserInfoModel? CachedUser { get; set; }

            /// <summary>在同一锁下读取密钥与 sk_ver，避免请求签名期间被并发改写。</summary>
            public static SessionCredential? GetCredentialSnapshot()
            {
                lock (SyncRoot)
                {
                    // An empty key means no session, so null is returned instead of a credential
                    // with a blank key.
                    if (string.IsNullOrEmpty(SessionKey)) return null;
                    return new SessionCredential { SessionKey = SessionKey, SkVer = SkVer };
                }
            }

            /// <summary>设置会话密钥与 sk_ver 并落盘。</summary>
            public static void SetCredential(string sessionKey, string? skVer)
            {
                lock (SyncRoot)
                {
                    // Memory is updated before disk. If PersistAccount throws, the new credential
                    // stays in memory and the exception reaches the caller.
                    ApplyCredential(sessionKey, skVer);
                    PersistAccount();
                }
            }

            // ---------------- 持久化 ----------------

            /// <summary>必须在 App.GlobalVariable 初始化后调用。</summary>
            public static void Load()
            {
                lock (SyncRoot)
                {
                    // Starts from empty memory so a failed read cannot leave old and new fields
                    // mixed.
                    ResetMemory();
                    try
                    {
                        if (File.Exists(AccountPath))
                        {
                            // A file that exists but cannot be unprotected or parsed, or whose
                            // version is not 1, throws into the catch below. That catch clears all
                            // local sign-in state.
                            if (!TryReadAccount(out var account))
                                throw new CryptographicException(
                                    "The protected account cache cannot be decrypted.");

                            ApplyAccount(account);
                            // After account.dat loads, leftover older files and authentication
                            // cache entries are removed so they are not migrated again.
                            DeleteLegacyFiles();
                            App.Context.RemoveAuthenticationInterfaceCache();
                        }
                        else
                        {
                            // With no account.dat, older state is migrated if any exists.
                            // Migration can also throw, which leads to Clear.
                            MigrateLegacyAccountIfPresent();
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Warning(
                            "SessionStore.Load failed; local sign-in state was cleared: " + ex.Message,
                            nameof(SessionStore));
                        // Clear wipes memory, account.dat, its temp file, the older files and the
                        // authentication cache.
                        Clear();
                    }
                    finally
                    {
                        // Runs after both success and failure, and after any authentication cache
                        // removal above.
                        App.Context.MigrateAndPruneInterfaceCache();
                    }
                }
            }

            /// <summary>从登录响应 data 复制 session_key、sk_ver、uid_v2_exp（登录专用，允许覆盖）</summary>
            public static void UpdateFromLoginResponse(string jsonResponse)
            {
                lock (SyncRoot)
                {
                    try
                    {
                        var root = JObject.Parse(jsonResponse);
                        // A response without a data object leaves state unchanged and writes
                        // nothing.
                        if (root["data"] is not JObject data) return;
                        // Login may replace the key. Without uid_v2_exp, the expiry changes only
                        // if the current one is not positive.
                        ApplySessionFields(data);
                        PersistAccount();
                    }
                    catch (Exception ex) { AppLogger.Warning("SessionStore.UpdateFromLoginResponse failed: " + ex.Message, nameof(SessionStore)); }
                }
            }

            // Token 刷新：应用服务端返回的会话字段；缺少 uid_v2_exp 时延长有效期。
            public static void UpdateFromTokenResponse(string jsonResponse)
            {
                lock (SyncRoot)
                {
                    try
                    {
                        var root = JObject.Parse(jsonResponse);
                        if (root["data"] is not JObject data) return;
                        // Unlike login, a refresh without a usable uid_v2_exp moves the expiry to
                        // now plus 30 days even when a valid one is already set.
                        ApplySessionFields(data, extendExpWhenMissing: true);

                        // token 响应携带 uid 时，同步到当前用户与缓存用户。
                        if (data.TryGetValue("uid", out var uidTok))
                        {
                            // The token's text form is used, so a numeric uid 42 becomes "42".
                            var uid = uidTok.ToString();
                            if (!string.IsNullOrWhiteSpace(uid))
                            {
                                if (App.GlobalVariable.UserInfo is not null)
                                    App.GlobalVariable.UserInfo.uid_v2 = uid;
                                if (CachedUser is not null)
                                    CachedUser.uid_v2 = uid;
                            }
                        }
                        // Saved after the uid sync so the stored user carries the new uid_v2.
                        PersistAccount();
                    }
                    catch (Exception ex) { AppLogger.Warning("SessionStore.UpdateFromTokenResponse failed: " + ex.Message, nameof(SessionStore)); }
                }
            }

            /// <summary>
            /// A non-blank string session_key replaces both key and sk_ver, so a key sent without
            /// sk_ver clears the old one. For example, data {session_key:"a"} with SkVer "3" leaves
            /// SessionKey "a" and SkVer null. A blank string key changes neither. A missing or
            /// non-string key keeps the key and takes only a non-blank sk_ver.
            /// </summary>
            private static void ApplySessionFields(
                JObject data,
                bool extendExpWhenMissing = false)
            {
                if (data.TryGetValue("session_key", out var sk) && sk.Type == JTokenType.String)
                {
                    var token = sk.Value<string>();
                    if (!string.IsNullOrWhiteSpace(token))
                    {
                        string? nextSkVer = null;
                        if (data.TryGetValue("sk_ver", out var skvNew)
                            && !string.IsNullOrWhiteSpace(skvNew?.ToString()))
                        {
                            nextSkVer = skvNew.ToString();
                        }

                        ApplyCredential(token, nextSkVer);
                    }
                }
                else if (data.TryGetValue("sk_ver", out var skvRefresh)
                         && !string.IsNullOrWhiteSpace(skvRefresh?.ToString()))
                {
                    SkVer = skvRefresh.ToString();
                }

                // The value is parsed from its text and must be positive. Both 12345 and "12345"
                // are accepted, while 0, -5 or "abc" go to the else branch.
                if (data.TryGetValue("uid_v2_exp", out var exp)
                    && long.TryParse(exp.ToString(), out var v)
                    && v > 0L)
                {
                    UidV2Exp = v;
                }
                else if (extendExpWhenMissing || UidV2Exp <= 0L)
                {
                    UidV2Exp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 30L * 24 * 3600;
                }
            }

            private static void ApplyCredential(string sessionKey, string? skVer)
            {
                // A blank key means signed out, so any sk_ver passed in is dropped too.
                if (string.IsNullOrWhiteSpace(sessionKey))
                {
                    SessionKey = null;
                    SkVer = null;
                    return;
                }

                SessionKey = sessionKey;
                // A whitespace sk_ver is stored as null, so readers only test for null.
                SkVer = string.IsNullOrWhiteSpace(skVer) ? null : skVer;
            }

            /// <summary>保存 User_info（含 uid_v2）供启动时 IsUserLoggedIn</summary>
            public static void PersistUserInfo(UserInfoModel? user)
            {
                // A user without uid_v2 is ignored without logging, so this method never caches
                // one.
                if (user is null || string.IsNullOrWhiteSpace(user.uid_v2)) return;
                lock (SyncRoot)
                {
                    try
                    {
                        // Copied so later changes made by the caller do not reach the cache or the
                        // file.
                        CachedUser = CloneUser(user);
                        PersistAccount();
                    }
                    catch (Exception ex) { AppLogger.Warning("SessionStore.PersistUserInfo failed: " + ex.Message, nameof(SessionStore)); }
                }
            }

            /// <summary>启动时读缓存用户</summary>
            public static UserInfoModel? TryLoadCachedUser()
            {
                lock (SyncRoot)
                {
                    // Returns a copy, so changes by the caller stay out of the cache.
                    return CachedUser is null ? null : CloneUser(CachedUser);
                }
            }

            // ---------------- 内部 ----------------

            private static readonly string[] LegacyLoginModules =
            {
                "Login", "Login_captcha", "Login_captcha_v2",
                "Login_google", "Login_google_v2", "Login_qrcode",
                "Login_qrcode_v2", "Login_thirdpart"
            };

            /// <summary>
            /// The same module names as LegacyLoginModules plus User_token. They are passed to
            /// InterfaceGetValue as one group to recover session fields during migration.
            /// </summary>
            private static readonly string[] LegacySessionModules =
            {
                "Login", "Login_captcha", "Login_captcha_v2",
                "Login_google", "Login_google_v2", "Login_qrcode",
                "Login_qrcode_v2", "Login_thirdpart", "User_token"
            };

            /// <summary>Migrates the original encrypted user cache and three-file session state once.</summary>
            private static void MigrateLegacyAccountIfPresent()
            {
                // Order matters: the older files fill fields first, and FillMissingSessionFields
                // only fills what they left empty.
                LoadLegacySessionFiles();

                var tokenCache = App.Context.InterfaceGetValue(LegacySessionModules);
                if (tokenCache is not null) FillMissingSessionFields(tokenCache);

                CachedUser = TryLoadLegacyUser();

                // Any trace of older state counts here, even a file that failed to decrypt or
                // parse.
                bool hadLegacy = File.Exists(LegacySessionKeyPath)
                                 || File.Exists(LegacyMetaPath)
                                 || tokenCache is not null
                                 || CachedUser is not null;
                if (!hadLegacy) return;

                // Migration needs both a user with uid_v2 and a non-blank key. Anything less is
                // discarded together with its sources, leaving the app signed out.
                if (CachedUser is null || string.IsNullOrWhiteSpace(CachedUser.uid_v2) || string.IsNullOrWhiteSpace(SessionKey))
                {
                    ResetMemory();
                    DeleteLegacyFiles();
                    App.Context.RemoveAuthenticationInterfaceCache();
                    return;
                }

                // Writes account.dat and reads it back through the same unprotect path. If that
                // round trip fails, this throws, so Load clears everything instead of keeping
                // state that could not be read back.
                PersistAccount();
                if (!TryReadAccount(out var migratedAccount))
                    throw new CryptographicException(
                        "The migrated account cache could not be verified.");

                // Reapplying the read-back state makes memory match exactly what is on disk.
                ApplyAccount(migratedAccount);
                DeleteLegacyFiles();
                App.Context.RemoveAuthenticationInterfaceCache();
            }

            private static void LoadLegacySessionFiles()
            {
                if (File.Exists(LegacySessionKeyPath))
                {
                    try
                    {
                        var cipher = File.ReadAllBytes(LegacySessionKeyPath);
                        // Windows DPAPI for the current user with no extra entropy. Any failure
                        // leaves the key null.
                        var plain = ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
                        SessionKey = Encoding.UTF8.GetString(plain);
                    }
                    catch { SessionKey = null; }
                }

                if (File.Exists(LegacyMetaPath))
                {
                    try
                    {
                        var json = File.ReadAllText(LegacyMetaPath);
                        // JSON fields that are missing keep their defaults, so a meta file without
                        // uid_v2_exp gives 0. FillMissingSessionFields can replace that 0 when a
                        // token cache entry exists.
                        var meta = JsonConvert.DeserializeObject<LegacySessionMeta>(json);
                        if (meta is not null)
                        {
                            SkVer = meta.sk_ver;
                            UidV2Exp = meta.uid_v2_exp;
                        }
                    }
                    catch { }
                }
            }

            /// <summary>
            /// Fills only fields still empty after the older files: the key if blank and the cached
            /// value is a string, sk_ver if blank, and the expiry if not positive. Parse errors are
            /// swallowed.
            /// </summary>
            private static void FillMissingSessionFields(string jsonResponse)
            {
                try
                {
                    var root = JObject.Parse(jsonResponse);
                    if (root["data"] is not JObject data) return;

                    if (string.IsNullOrWhiteSpace(SessionKey)
                        && data.TryGetValue("session_key", out var sk)
                        && sk.Type == JTokenType.String)
                    {
                        SessionKey = sk.Value<string>();
                    }

                    if (string.IsNullOrWhiteSpace(SkVer)
                        && data.TryGetValue("sk_ver", out var skv))
                    {
                        SkVer = skv.ToString();
                    }

                    if (UidV2Exp <= 0L)
                    {
                        // With no parsable uid_v2_exp, the expiry defaults to now plus 30 days.
                        if (data.TryGetValue("uid_v2_exp", out var exp) && long.TryParse(exp.ToString(), out var v))
                            UidV2Exp = v;
                        else
                            UidV2Exp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 30L * 24 * 3600;
                    }
                }
                catch { }
            }

            /// <summary>
            /// Prefers the Userinfo cache entry and falls back to the login module entries. Either
            /// source must give a user with uid_v2.
            /// </summary>
            private static UserInfoModel? TryLoadLegacyUser()
            {
                var userInfoJson = App.Context.InterfaceGetValue(new[] { "Userinfo" });
                if (userInfoJson is not null)
                {
                    var u1 = TryParseUser(userInfoJson);
                    if (u1 is not null) return u1;
                }

                var loginCache = App.Context.InterfaceGetValue(LegacyLoginModules);
                if (loginCache is not null)
                {
                    var u2 = TryParseUser(loginCache);
                    if (u2 is not null) return u2;
                }

                return null;
            }

            private static UserInfoModel? TryParseUser(string json)
            {
                try
                {
                    var root = JObject.Parse(json);
                    // Accepts two shapes. {"code":1,"data":{"uid_v2":"u"}} returns the data user.
                    // {"uid_v2":"u"} returns the root. A code other than 1 falls through to the
                    // root parse, which succeeds only if the root itself has uid_v2.
                    if (root["code"]?.Value<int?>() == 1
                        && root["data"]?.ToObject<UserInfoModel>() is { } wrapped
                        && !string.IsNullOrWhiteSpace(wrapped.uid_v2))
                    {
                        return wrapped;
                    }

                    var bare = root.ToObject<UserInfoModel>();
                    if (bare is not null && !string.IsNullOrWhiteSpace(bare.uid_v2))
                        return bare;
                }
                catch { }
                return null;
            }

            /// <summary>
            /// Snapshots memory into a version-1 AccountState and protects its JSON. It writes
            /// account.dat.tmp and then moves it over account.dat, so a failed write leaves the
            /// existing file whole. Exceptions reach the caller; the finally only removes a
            /// leftover temp file.
            /// </summary>
            private static void PersistAccount()
            {
                Directory.CreateDirectory(SessionDir);
                var state = new AccountState
                {
                    session_key = SessionKey,
                    sk_ver = SkVer,
                    uid_v2_exp = UidV2Exp,
                    user = CachedUser is null ? null : CloneUser(CachedUser)
                };
                var protectedJson = LocalDataProtector.ProtectString(
                    JsonConvert.SerializeObject(state),
                    AccountProtectionPurpose);
                var tempPath = AccountPath + ".tmp";
                try
                {
                    File.WriteAllText(tempPath, protectedJson, Encoding.UTF8);
                    File.Move(tempPath, AccountPath, overwrite: true);
                }
                finally
                {
                    try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                }
            }

            /// <summary>
            /// Returns false on any read, unprotect, parse or version failure. The out value is
            /// then a fresh default that callers must ignore.
            /// </summary>
            private static bool TryReadAccount(out AccountState state)
            {
                state = new AccountState();
                try
                {
                    var persisted = File.ReadAllText(AccountPath, Encoding.UTF8);
                    if (!LocalDataProtector.TryUnprotectString(
                            persisted,
                            AccountProtectionPurpose,
                            out var json))
                        return false;

                    var parsed = JsonConvert.DeserializeObject<AccountState>(json);
                    // A null parse result also fails here. JSON without a version keeps the
                    // initializer's 1 and passes.
                    if (parsed?.version != 1) return false;
                    state = parsed;
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            private static void ApplyAccount(AccountState state)
            {
                SessionKey = state.session_key;
                SkVer = state.sk_ver;
                UidV2Exp = state.uid_v2_exp;
                // Copied so the deserialized state object and the cache do not share a user.
                CachedUser = state.user is null ? null : CloneUser(state.user);
            }

            /// <summary>
            /// Deep copy by JSON round trip, so only members Newtonsoft serializes are copied. A
            /// null result throws.
            /// </summary>
            private static UserInfoModel CloneUser(UserInfoModel user)
            {
                var cloned = JsonConvert.DeserializeObject<UserInfoModel>(
                    JsonConvert.SerializeObject(user));
                return cloned ?? throw new JsonSerializationException(
                    "Unable to copy the cached user.");
            }

            private static void ResetMemory()
            {
                SessionKey = null;
                SkVer = null;
                UidV2Exp = 0;
                CachedUser = null;
            }

            private static void DeleteLegacyFiles()
            {
                TryDelete(LegacySessionKeyPath);
                TryDelete(LegacyMetaPath);
            }

            private static void TryDelete(string path)
            {
                try { if (File.Exists(path)) File.Delete(path); } catch { }
            }

            /// <summary>
            /// Memory and files are cleared first. The cache removal is null-checked and its errors
            /// swallowed so Clear does not throw from that step.
            /// </summary>
            public static void Clear()
            {
                lock (SyncRoot)
                {
                    ResetMemory();
                    TryDelete(AccountPath);
                    TryDelete(AccountPath + ".tmp");
                    DeleteLegacyFiles();

                    try { App.Context?.RemoveAuthenticationInterfaceCache(); }
                    catch { }
                }
            }

            /// <summary>
            /// Layout of account.dat. The lowercase property names are the JSON keys, and version
            /// defaults to 1 for TryReadAccount's check.
            /// </summary>
            private sealed class AccountState
            {
                public int version { get; set; } = 1;
                public string? session_key { get; set; }
                public string? sk_ver { get; set; }
                public long uid_v2_exp { get; set; }
                public UserInfoModel? user { get; set; }
            }

            /// <summary>
            /// Layout of session_meta.json, read only during migration.
            /// </summary>
            private sealed class LegacySessionMeta
            {
                public string? sk_ver { get; set; }
                public long uid_v2_exp { get; set; }
            }
        }
    }
