/*
 * Keeps a per-machine license and a login session for the desktop client and talks to a remote API
 * through an encrypted, signed JSON envelope. Activation, verification, register, login, nickname
 * and feedback calls each build a dictionary and pass it to PostEncrypted. PostEncrypted
 * serializes it, encrypts and signs it with EncryptEnvelope, posts it, then checks and decrypts
 * the reply with DecryptEnvelope. Successful activation or login writes a DPAPI-protected file
 * under the user's local application data, and the Load methods read it back. The license file
 * also uses the machine fingerprint from GetMachineHwid as entropy, so it only opens on the same
 * machine and user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace NorleRio
{
    /// <summary>
    /// Stateless static helpers; the only persistent state is the two files below, so callers may
    /// invoke any method in any order.
    /// </summary>
    public static class CryptoLicense
    {
        // 服务器地址
        private static string GetServerBaseUrl()
        {
            // A non-empty environment value replaces the built-in base URL; endpoint paths such as
            // "/api/activate" are appended to whichever is used.
            string configured = Environment.GetEnvironmentVariable("NORLERIO_API_URL");
            if (!string.IsNullOrEmpty(configured)) return configured;
            return "http://" + "203.0." + "113" + ".9" + "/trainer-api";
        }

        /// <summary>
        /// Hashes the secret with SHA-256 to get a 32-byte key, so the Aes instances in the
        /// envelope helpers run AES-256; recomputed on every call.
        /// </summary>
        private static byte[] GetAesKey()
        {
            using (var sha = SHA256.Create())
            {
                string secret = "<AES_SECRET_PLACEHOLDER>";
                byte[] raw = sha.ComputeHash(Encoding.UTF8.GetBytes(secret));
                return raw;
            }
        }

        /// <summary>
        /// Derived the same way as the AES key but from a separate secret, giving a 32-byte key for
        /// HMACSHA256.
        /// </summary>
        private static byte[] GetHmacKey()
        {
            using (var sha = SHA256.Create())
            {
                string secret = "<HMAC_SECRET_PLACEHOLDER>";
                byte[] raw = sha.ComputeHash(Encoding.UTF8.GetBytes(secret));
                return raw;
            }
        }

        /// <summary>
        /// Per-user path, so each Windows account has its own license file; SaveLocalLicense
        /// creates the folder.
        /// </summary>
        private static readonly string LicenseFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NorleRio", "license.dat");

        private static readonly string AuthFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NorleRio", "auth.dat");

        /// <summary>
        /// Returns a 32-character uppercase hex fingerprint: the first 16 of the 32 SHA-256 bytes
        /// of "MachineGuid|MachineName|ProcessorCount". Changing the machine name or core count
        /// changes the result and orphans any saved license.
        /// </summary>
        public static string GetMachineHwid()
        {
            string cpu = "";
            try
            {
                // Reads the 64-bit registry view so a 32-bit process still sees the same key as a
                // 64-bit one.
                using (var cpuKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (cpuKey != null)
                    {
                        cpu = (cpuKey.GetValue("MachineGuid") ?? "").ToString();
                    }
                }
            }
            catch { }

            // If the registry read failed, cpu stays empty and the string starts with "|", so a
            // fingerprint is still produced from the other two parts.
            string raw = cpu + "|" + Environment.MachineName + "|" + Environment.ProcessorCount;
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                var sb = new StringBuilder(32);
                for (int i = 0; i < 16; i++)
                {
                    sb.Append(hash[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Returns null when the file is missing, cannot be decrypted with this user's DPAPI key
        /// and this fingerprint as entropy, fails to parse, or names a different Hwid; any
        /// exception also yields null.
        /// </summary>
        public static LicenseInfo LoadLocalLicense()
        {
            try
            {
                if (!File.Exists(LicenseFile)) return null;
                byte[] encrypted = File.ReadAllBytes(LicenseFile);
                byte[] entropy = Encoding.UTF8.GetBytes(GetMachineHwid());
                byte[] raw = ProtectedData.Unprotect(encrypted, entropy, DataProtectionScope.CurrentUser);
                string json = Encoding.UTF8.GetString(raw);
                var ser = new JavaScriptSerializer();
                var lic = ser.Deserialize<LicenseInfo>(json);
                // Second check beyond the DPAPI entropy: the stored Hwid must equal the
                // fingerprint computed now.
                if (lic == null || lic.Hwid != GetMachineHwid()) return null;
                return lic;
            }
            catch { return null; }
        }

        /// <summary>
        /// Exceptions from directory creation, DPAPI or the write are not caught here and reach the
        /// caller.
        /// </summary>
        public static void SaveLocalLicense(LicenseInfo lic)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LicenseFile));
            var ser = new JavaScriptSerializer();
            string json = ser.Serialize(lic);
            byte[] raw = Encoding.UTF8.GetBytes(json);
            byte[] entropy = Encoding.UTF8.GetBytes(GetMachineHwid());
            // The fingerprint as entropy ties the ciphertext to this machine; LoadLocalLicense
            // must use the same entropy to decrypt.
            byte[] encrypted = ProtectedData.Protect(raw, entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(LicenseFile, encrypted);
        }

        public static void ClearLocalLicense()
        {
            try
            {
                if (File.Exists(LicenseFile)) File.Delete(LicenseFile);
            }
            catch { }
        }

        /// <summary>
        /// On success returns true, fills license and saves it locally; on a server rejection
        /// returns false with the server's message or a default one; any exception, including a
        /// failed save, becomes false with a connection-error message.
        /// </summary>
        public static bool TryActivateOnline(string code, out LicenseInfo license, out string message)
        {
            license = null;
            message = "";
            string hwid = GetMachineHwid();

            try
            {
                // The code is trimmed and upper-cased so "  ab-12 " is sent as "AB-12"; the saved
                // LicenseInfo uses the same normalized form.
                var req = new Dictionary<string, object>
                {
                    { "code", (code ?? "").Trim().ToUpperInvariant() },
                    { "hwid", hwid },
                    { "version", "1.3.0" }
                };
                var resp = PostEncrypted("/api/activate", req);

                bool ok = resp.ContainsKey("ok") && Convert.ToBoolean(resp["ok"]);
                message = resp.ContainsKey("message") ? Convert.ToString(resp["message"]) : (ok ? "激活成功" : "激活失败");
                if (!ok) return false;

                // Missing reply fields fall back to tier "VIP" and expiry "PERMANENT"; ActivatedAt
                // is the local UTC time in round-trip "o" format, not a server value.
                license = new LicenseInfo
                {
                    Code = (code ?? "").Trim().ToUpperInvariant(),
                    Hwid = hwid,
                    Tier = resp.ContainsKey("tier") ? Convert.ToString(resp["tier"]) : "VIP",
                    ExpiresAt = resp.ContainsKey("expiresAt") ? Convert.ToString(resp["expiresAt"]) : "PERMANENT",
                    ActivatedAt = DateTime.UtcNow.ToString("o")
                };
                SaveLocalLicense(license);
                return true;
            }
            catch (Exception ex)
            {
                message = "连接激活服务器失败: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns false with an empty message for a null license; a server reply without ok=true
        /// deletes the saved license file before returning false.
        /// </summary>
        public static bool VerifyOnline(LicenseInfo lic, out string message)
        {
            message = "";
            if (lic == null) return false;
            try
            {
                var req = new Dictionary<string, object>
                {
                    { "code", lic.Code },
                    { "hwid", lic.Hwid }
                };
                var resp = PostEncrypted("/api/verify", req);
                bool ok = resp.ContainsKey("ok") && Convert.ToBoolean(resp["ok"]);
                message = resp.ContainsKey("message") ? Convert.ToString(resp["message"]) : "";
                if (!ok) ClearLocalLicense();
                return ok;
            }
            catch
            {
                // 离线宽容：网络失败时信任本地授权
                return true;
            }
        }

        // ==================== Auth (账号/登录) ====================

        public static AuthSession LoadAuth()
        {
            // Unlike the license file, the session is protected without entropy, so it is bound to
            // the Windows user only, not to the fingerprint; any failure returns null.
            try
            {
                if (!File.Exists(AuthFile)) return null;
                byte[] encrypted = File.ReadAllBytes(AuthFile);
                byte[] raw = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                string json = Encoding.UTF8.GetString(raw);
                var ser = new JavaScriptSerializer();
                return ser.Deserialize<AuthSession>(json);
            }
            catch { return null; }
        }

        /// <summary>
        /// Creates the folder only when a directory part exists; other exceptions propagate to the
        /// caller.
        /// </summary>
        public static void SaveAuth(AuthSession session)
        {
            string dir = Path.GetDirectoryName(AuthFile);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var ser = new JavaScriptSerializer();
            string json = ser.Serialize(session);
            byte[] raw = Encoding.UTF8.GetBytes(json);
            byte[] encrypted = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(AuthFile, encrypted);
        }

        public static void ClearAuth()
        {
            try { if (File.Exists(AuthFile)) File.Delete(AuthFile); } catch { }
        }

        public static bool Register(string username, string password, out AuthSession session, out string error)
        {
            return AuthRequest("/api/register", username, password, out session, out error);
        }

        public static bool Login(string username, string password, out AuthSession session, out string error)
        {
            return AuthRequest("/api/login", username, password, out session, out error);
        }

        /// <summary>
        /// Shared by Register and Login; they differ only by endpoint. The fingerprint is sent with
        /// the credentials, and a successful reply is saved with SaveAuth before returning true.
        /// </summary>
        private static bool AuthRequest(string endpoint, string username, string password, out AuthSession session, out string error)
        {
            session = null;
            error = "";
            try
            {
                var req = new Dictionary<string, object>
                {
                    { "username", username },
                    { "password", password },
                    { "hwid", GetMachineHwid() }
                };
                var resp = PostEncrypted(endpoint, req);
                bool ok = resp.ContainsKey("ok") && Convert.ToBoolean(resp["ok"]);
                if (!ok)
                {
                    error = resp.ContainsKey("message") ? Convert.ToString(resp["message"]) : "请求失败";
                    return false;
                }
                // Missing reply fields fall back to the username typed in, an empty nickname and
                // an unlocked nickname.
                session = new AuthSession
                {
                    Username = resp.ContainsKey("username") ? Convert.ToString(resp["username"]) : username,
                    Nickname = resp.ContainsKey("nickname") ? Convert.ToString(resp["nickname"]) : "",
                    NicknameLocked = resp.ContainsKey("nicknameLocked") && Convert.ToBoolean(resp["nicknameLocked"])
                };
                SaveAuth(session);
                return true;
            }
            catch (Exception ex)
            {
                error = "连接服务器失败: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// On success the saved session is replaced with NicknameLocked set to true, whatever the
        /// reply says about locking; the nickname echoed by the server wins over the requested one.
        /// </summary>
        public static bool SetNickname(string username, string nickname, out AuthSession updated, out string error)
        {
            updated = null;
            error = "";
            try
            {
                var req = new Dictionary<string, object>
                {
                    { "username", username },
                    { "nickname", nickname }
                };
                var resp = PostEncrypted("/api/set-nickname", req);
                bool ok = resp.ContainsKey("ok") && Convert.ToBoolean(resp["ok"]);
                if (!ok)
                {
                    error = resp.ContainsKey("message") ? Convert.ToString(resp["message"]) : "设置失败";
                    return false;
                }
                updated = new AuthSession
                {
                    Username = username,
                    Nickname = resp.ContainsKey("nickname") ? Convert.ToString(resp["nickname"]) : nickname,
                    NicknameLocked = true
                };
                SaveAuth(updated);
                return true;
            }
            catch (Exception ex)
            {
                error = "连接服务器失败: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Runs on the caller's thread and returns after the post completes or fails; every error,
        /// including a missing session, is swallowed and nothing from the reply is read.
        /// </summary>
        public static void SendUrgeAsync(string gameName, string note = "", string kind = "催更")
        {
            try
            {
                var session = LoadAuth();
                var req = new Dictionary<string, object>
                {
                    { "game", gameName },
                    { "hwid", GetMachineHwid() },
                    { "username", session != null ? (session.Nickname ?? session.Username ?? "") : "" },
                    { "note", note ?? "" },
                    { "kind", kind ?? "催更" }
                };
                PostEncrypted("/api/urge", req);
            }
            catch { }
        }

        // ==================== Encrypted envelope helpers ====================

        private static Dictionary<string, object> PostEncrypted(string endpoint, Dictionary<string, object> payload)
        {
            // Round trip: payload to JSON, JSON to signed envelope, post, outer JSON back to a
            // dictionary, verify and decrypt, inner JSON to the returned dictionary. Network, HTTP
            // status and envelope errors surface as exceptions that the public callers catch.
            var ser = new JavaScriptSerializer();
            string plain = ser.Serialize(payload);
            string envelope = EncryptEnvelope(plain, ser);

            using (var wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                string resultJson = wc.UploadString(GetServerBaseUrl() + endpoint, "POST", envelope);
                var envResp = ser.Deserialize<Dictionary<string, object>>(resultJson);
                string plainResp = DecryptEnvelope(envResp);
                return ser.Deserialize<Dictionary<string, object>>(plainResp);
            }
        }

        private static string EncryptEnvelope(string plainJson, JavaScriptSerializer ser)
        {
            // A fresh random 16-byte IV per request, so the same payload encrypts differently each
            // time.
            byte[] iv = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(iv);
            byte[] cipherBytes;
            using (var aes = Aes.Create())
            {
                aes.Key = GetAesKey();
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (var enc = aes.CreateEncryptor())
                {
                    byte[] plain = Encoding.UTF8.GetBytes(plainJson);
                    cipherBytes = enc.TransformFinalBlock(plain, 0, plain.Length);
                }
            }
            string ivHex = BytesToHex(iv);
            string cipherB64 = Convert.ToBase64String(cipherBytes);
            // The signature covers the exact hex IV and base64 text joined by ":", which is the
            // same string DecryptEnvelope rebuilds from the reply.
            string sig = ComputeHmacHex(ivHex + ":" + cipherB64);
            var env = new Dictionary<string, string>
            {
                { "iv", ivHex },
                { "data", cipherB64 },
                { "sig", sig }
            };
            return ser.Serialize(env);
        }

        /// <summary>
        /// Throws if any of the three fields is missing or the HMAC does not match, and only then
        /// decrypts; a wrong key or corrupted data throws from the padding check or the base64 and
        /// hex parsing.
        /// </summary>
        private static string DecryptEnvelope(Dictionary<string, object> env)
        {
            if (env == null || !env.ContainsKey("iv") || !env.ContainsKey("data") || !env.ContainsKey("sig"))
                throw new Exception("响应格式无效");
            string ivHex = Convert.ToString(env["iv"]);
            string cipherB64 = Convert.ToString(env["data"]);
            string sig = Convert.ToString(env["sig"]);
            string expected = ComputeHmacHex(ivHex + ":" + cipherB64);
            // Case-insensitive, so an uppercase hex signature from the server matches the
            // lowercase one computed here.
            if (!string.Equals(expected, sig, StringComparison.OrdinalIgnoreCase))
                throw new Exception("响应签名校验失败");
            byte[] iv = HexToBytes(ivHex);
            byte[] cipherBytes = Convert.FromBase64String(cipherB64);
            using (var aes = Aes.Create())
            {
                aes.Key = GetAesKey();
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (var dec = aes.CreateDecryptor())
                {
                    byte[] plain = dec.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        /// <summary>
        /// HMAC-SHA256 over the UTF-8 bytes, returned as 64 lowercase hex characters.
        /// </summary>
        private static string ComputeHmacHex(string input)
        {
            using (var hmac = new HMACSHA256(GetHmacKey()))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(input));
                return BytesToHex(hash);
            }
        }

        /// <summary>
        /// Lowercase hex, two characters per byte; for example {0x0A, 0xFF} becomes "0aff".
        /// </summary>
        private static string BytesToHex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Reads two characters per byte, so "0aff" gives {0x0A, 0xFF}; an odd trailing character
        /// is ignored and a non-hex pair throws FormatException.
        /// </summary>
        private static byte[] HexToBytes(string hex)
        {
            int len = hex.Length / 2;
            byte[] bytes = new byte[len];
            for (int i = 0; i < len; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }
    }

    // ==================== 更新管理器 ====================

    public class UpdateManifest
    {
        /// <summary>
        /// Lowercase property names keep the serialized keys identical to the property names.
        /// </summary>
        public string version { get; set; }
        public string downloadUrl { get; set; }
        public string sha256 { get; set; }
        public string notes { get; set; }
    }

    /// <summary>
    /// Success reports whether the check itself ran; HasUpdate and Manifest describe its result,
    /// and Error carries the failure text.
    /// </summary>
    public class UpdateCheckResult
    {
        public bool Success { get; set; }
        public bool HasUpdate { get; set; }
        public UpdateManifest Manifest { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// Serialized as JSON into the license file; Hwid must equal GetMachineHwid for
    /// LoadLocalLicense to accept it.
    /// </summary>
    public class LicenseInfo
    {
        public string Code { get; set; }
        public string Hwid { get; set; }
        public string Tier { get; set; }
        /// <summary>
        /// Kept as text because activation may store "PERMANENT" instead of a date.
        /// </summary>
        public string ExpiresAt { get; set; }
        public string ActivatedAt { get; set; }
    }

    /// <summary>
    /// Serialized as JSON into the auth file by SaveAuth.
    /// </summary>
    public class AuthSession
    {
        public string Username { get; set; }
        public string Nickname { get; set; }
        /// <summary>
        /// Set by SetNickname after a successful change, or taken from the server's login or
        /// register reply.
        /// </summary>
        public bool NicknameLocked { get; set; }
    }
}
