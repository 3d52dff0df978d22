/*
 * Builds and opens encrypted request envelopes for a server. The older box format wraps 3DES-CBC
 * ciphertext with an MD5 verify value in Base64 JSON. JsonEncryptV2 picks an app or session key
 * per module, encrypts the payload with AES-GCM and signs it with HMAC-SHA256. The MD5 helpers
 * supply lowercase hex digests for these fields and for file checksums.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace DalroTia.Resources.Helper
{
    public class JsonEncryption
    {

        /// <summary>
        /// verify is the MD5 of MD5(appkey) + key + the Base64 ciphertext. The three fields are
        /// serialized to JSON, and that JSON is Base64-encoded again.
        /// </summary>
        public static string BoxEncryption(string data, string key= "<ENCRYPT_KEY>")
        {
            var appkey = "<APP_KEY>";
            var encoded = Encrypt3DES(data, key);
            var verify = Md5EncryptString(Md5EncryptString(appkey) + key + encoded);

            var result = JsonConvert.SerializeObject(new Dictionary<string, string>{
                { "app_key", Md5EncryptString(appkey) },
                { "encrypt_data", encoded },
                { "verify", verify}
            });

            return Base64Encode(result);
        }
        public static string BoxDecrypt(string strEncrypted, string key= "<DECRYPT_KEY>")
        {
            // Undoes typical URL transport changes: % signs and commas are stripped, and spaces
            // are turned back into the + characters that form decoding turns into spaces.
            strEncrypted = strEncrypted.Replace("%", "").Replace(",", "").Replace(" ", "+");
            // A length that is not a multiple of 4 is cut down so Convert.FromBase64String accepts
            // it; for example, 10 characters lose their last 2.
            if (strEncrypted.Length % 4 > 0)
            {
                int nLen = strEncrypted.Length % 4;
                strEncrypted = strEncrypted.Substring(0, strEncrypted.Length - nLen);
            }

            // Backslashes are removed so JSON-escaped slashes parse, and everything after the
            // first } is dropped. This holds only while no field value contains a }.
            strEncrypted = UnBase64String(strEncrypted).Replace("\\", "");
            strEncrypted = strEncrypted.Split('}')[0] + "}";

            // JsonOperation swallows parse errors, so only a null result throws here. encrypt_data
            // must still be present for the next step.
            var obj = JsonOperation.DeserializeObject<Decrypt>(strEncrypted) ?? throw new ArgumentNullException("strEncrypted");

            strEncrypted = obj.encrypt_data.Replace(" ", "");
            strEncrypted = Decrypt3DES(strEncrypted, key);
            return strEncrypted;
        }
        public static string Encrypt3DES(string strString, string strKey)
        {
            // TripleDES.Create defaults to CBC with PKCS7 padding, which matches Decrypt3DES. The
            // UTF-8 key bytes must be 16 or 24 long and the IV bytes 8 long, or creating the
            // transform throws.
            using (var tdes = TripleDES.Create())
            {
                using (var ms = new MemoryStream())
                {
                    using (var cs = new CryptoStream(ms, tdes.CreateEncryptor(Encoding.UTF8.GetBytes(strKey), Encoding.UTF8.GetBytes("<3DES_IV>")), CryptoStreamMode.Write))
                    {
                        byte[] toEncryptBytes = Encoding.UTF8.GetBytes(strString);
                        cs.Write(toEncryptBytes, 0, toEncryptBytes.Length);
                        cs.FlushFinalBlock();
                        return Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
        }
        public static string Decrypt3DES(string strString, string strKey)
        {
            using (var tdes = TripleDES.Create())
            {
                tdes.Padding = PaddingMode.PKCS7;
                tdes.Mode = CipherMode.CBC;

                using (var ms = new MemoryStream())
                {
                    // Input must be Base64. An invalid padding check surfaces as a
                    // CryptographicException at FlushFinalBlock.
                    using (var cs = new CryptoStream(ms, tdes.CreateDecryptor(Encoding.UTF8.GetBytes(strKey), Encoding.UTF8.GetBytes("<3DES_IV>")), CryptoStreamMode.Write))
                    {
                        byte[] toEncryptBytes = Convert.FromBase64String(strString);
                        cs.Write(toEncryptBytes, 0, toEncryptBytes.Length);
                        cs.FlushFinalBlock();
                        return Encoding.UTF8.GetString(ms.ToArray());
                    }
                }
            }
        }
        private static byte[] HexToByteArray(string strHex)
        {
            byte[] answer = new byte[strHex.Length / 2];
            int j = 0;
            for (int i = 0; i < strHex.Length; i += 2)
            {
                answer[j] = byte.Parse(strHex.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);
                j++;
            }
            return answer;
        }
        public static string Base64Encode(string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }
        public static string UnBase64String(string value)
        {
            // Null or empty input yields an empty string instead of a decode error.
            if (value == null || value == "")
                return "";
            byte[] arry = Convert.FromBase64String(value);
            string str = System.Text.Encoding.UTF8.GetString(arry);
            return str;
        }
        /// <summary>
        /// Returns the 32-character lowercase hex MD5 of the UTF-8 bytes, the form used in the
        /// app_key and verify fields.
        /// </summary>
        public static string Md5EncryptString(string str)
        {
            byte[] bytValue = System.Text.Encoding.UTF8.GetBytes(str);
            byte[] bytHash = System.Security.Cryptography.MD5.Create().ComputeHash(bytValue);
            var sTemp = new System.Text.StringBuilder();
            for (int i = 0; i < bytHash.Length; i++)
            {
                sTemp.Append(bytHash[i].ToString("x2"));
            }
            return sTemp.ToString();
        }
        public static string Md5EncryptByte(byte[] bs)
        {
            byte[] bytHash = System.Security.Cryptography.MD5.Create().ComputeHash(bs);
            var sTemp = new System.Text.StringBuilder();
            for (int i = 0; i < bytHash.Length; i++)
            {
                sTemp.Append(bytHash[i].ToString("x2"));
            }

            return sTemp.ToString();
        }
        public static string GetMD5HashFromFile(FileInfo file)
        {
            try
            {
                FileStream readFile = file.OpenRead();

                byte[] retVal = MD5.Create().ComputeHash(readFile);

                readFile.Close();


                return Convert.ToHexString(retVal).ToLowerInvariant();
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing file, is rethrown as a plain Exception that
                // carries only the original message.
                throw new Exception("GetMD5HashFromFile() fail,error:" + ex.Message);
            }
        }
    }
    /// <summary>
    /// Newtonsoft binds these public fields by their exact JSON key names. Only encrypt_data is
    /// read by BoxDecrypt.
    /// </summary>
    public class Decrypt
    {
        public string app_key;
        public string encrypt_data;
        public string verify;
    }

    /// <summary>
    /// v2 编解码：Encrypt(JSON.stringify({...payload, expired_date}), skey)，自包含 GCM。
    /// </summary>
    public static class JsonEncryptV2
    {
        public const string AppId = "<APP_ID>";
        public const string AppKey = "<APP_KEY>";
        public const string Platform = "windows";
        /// <summary>
        /// Seconds added to the current Unix time to form expired_date; 43200 is 12 hours.
        /// </summary>
        public const int DefaultExpire = 43200;

        /// <summary>Modules always signed with the app skey; all others use the session key when one is available.</summary>
        private static readonly HashSet<string> AppModules = new(StringComparer.Ordinal)
        {
            "Add_captcha", "Add_qrcode", "Login", "Login_captcha", "Login_captcha_v2",
            "Login_google", "Login_google_v2", "Login_qrcode", "Login_qrcode_v2",
            "Login_thirdpart", "Register_v3", "Register_is_need_code", "DeleteCode",
            "Recommend_username", "Device_delete", "Network_test", "Ip_info",
            "Test_network_feedback", "Test_network_url", "Test_network_url_v2",
            "Advertisement", "Advertisement_notify", "Advertisement_v2", "Advertisement_v3",
            "Agreement_list", "Agreement_status", "Agreement_transactions",
            "Article_list", "Common_problems",
            "Appstore_active", "Invite_active",
        };

        /// <summary>
        /// Returns the form fields for one request, with module choosing the key. Modules in
        /// AppModules, and any call without a session key, use the app skey. Other calls use the
        /// session key and also send open_udid, sk_ver when it is set, and uid when it is positive.
        /// </summary>
        public static Dictionary<string, string> Wrap(
            Dictionary<string, object> payload, string appVersion, string openUdid)
        {
            string module = payload.TryGetValue("module", out var m) ? $"{m}" : "";
            bool isApp = AppModules.Contains(module);

            var cred = SessionStore.GetCredentialSnapshot();
            string skey;
            string cryptoMode;
            if (isApp || string.IsNullOrEmpty(cred?.SessionKey))
            {
                skey = SessionStore.AppSkey;
                cryptoMode = "app";
            }
            else
            {
                skey = cred!.SessionKey;
                cryptoMode = "session";
            }

            // Copying first keeps the caller's dictionary free of the module removal and of the
            // expired_date that Encrypt adds.
            var body = new Dictionary<string, object>(payload);
            body.Remove("module");
            var encrypted = Encrypt(body, skey);

            var data = new Dictionary<string, string> {
                ["appid"] = AppId,
                ["crypto"] = cryptoMode,
                ["data"] = encrypted,
                ["platform"] = Platform,
                ["app_version"] = appVersion,
            };
            if (cryptoMode == "session")
            {
                data["open_udid"] = openUdid;
                var skVer = cred!.SkVer;
                if (!string.IsNullOrEmpty(skVer)) data["sk_ver"] = skVer;
                if (App.GlobalVariable.UserInfo is { uid: > 0 } userInfo)
                    data["uid"] = userInfo.uid.ToString();
            }
            return data;
        }

        public static string Encrypt(Dictionary<string, object> payload, string skey, int exp = DefaultExpire)
        {
            // An expired_date already in the payload is kept. Otherwise it is now plus exp, for
            // example 1,700,000,000 + 43200 = 1,700,043,200. The passed dictionary itself is
            // modified.
            if (!payload.ContainsKey("expired_date"))
                payload["expired_date"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + exp;

            var plain = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload));
            // SHA-256 of the skey gives a 32-byte key, so AesGcm runs AES-256 whatever the skey
            // length. The same key also signs verify.
            var key = SHA256.HashData(Encoding.UTF8.GetBytes(skey));
            // A new random 12-byte nonce is drawn for each call, since GCM needs a distinct nonce
            // per key. The ciphertext is as long as the plaintext and the tag is 16 bytes.
            var nonce = RandomNumberGenerator.GetBytes(12);
            var ct = new byte[plain.Length];
            var tag = new byte[16];

            using var gcm = new AesGcm(key, 16);
            gcm.Encrypt(nonce, plain, ct, tag);

            var appKey = Md5Hex(AppKey);
            var nonceB64 = Convert.ToBase64String(nonce);
            var ctB64 = Convert.ToBase64String(ct);
            var tagB64 = Convert.ToBase64String(tag);

            // verify = HMAC-SHA256(SHA256(skey), Md5(AppKey) + nonce + ct + tag)
            var verify = HmacSha256Hex(appKey + nonceB64 + ctB64 + tagB64, key);

            // Each binary field travels as Base64 inside the JSON envelope, and the whole envelope
            // is Base64-encoded once more.
            var envelope = new Dictionary<string, object>
            {
                ["v"] = 2,
                ["app_key"] = appKey,
                ["nonce"] = nonceB64,
                ["ciphertext"] = ctB64,
                ["tag"] = tagB64,
                ["verify"] = verify,
            };
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(envelope)));
        }

        private static string Md5Hex(string s) =>
            Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

        private static string HmacSha256Hex(string message, byte[] key) =>
            Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(message))).ToLowerInvariant();
    }
}
