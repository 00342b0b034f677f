// STAND-IN: a small local replacement for the service's server (accounts, licence, urge requests,
// update downloads), so that the client can run and be tested here. It is not the real server.
// The licence part always refuses: it accepts no code and no key.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace NorleRio.Stubs
{
    public class TrainerServer : IDisposable
    {
        // The client's own placeholder secrets; the envelope keys are their SHA-256.
        private const string AesSecret = "<AES_SECRET_PLACEHOLDER>";
        private const string HmacSecret = "<HMAC_SECRET_PLACEHOLDER>";
        private static readonly Regex UsernameRule = new Regex(@"^[A-Za-z0-9\u4e00-\u9fa5]{3,24}$");

        private class Account
        {
            public string Password;
            public string Nickname = "";
            public bool NicknameLocked;
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _filesFolder;
        private readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>();
        private readonly JavaScriptSerializer _ser = new JavaScriptSerializer();

        /// <summary>Every urge request received, in order.</summary>
        public List<Dictionary<string, object>> UrgeRequests { get; } = new List<Dictionary<string, object>>();

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            string folder = args.Length > 1 ? args[1] : Path.Combine("stubs", "updates");
            Start(prefix, folder);
            Console.WriteLine("TrainerServer stand-in listening on " + prefix + ", serving " + folder);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Starts listening on prefix (e.g. http://127.0.0.1:5080/) and serves /downloads/ from filesFolder.</summary>
        public static TrainerServer Start(string prefix, string filesFolder)
        {
            var server = new TrainerServer(filesFolder);
            server._listener.Prefixes.Add(prefix);
            server._listener.Start();
            new Thread(server.Loop) { IsBackground = true }.Start();
            return server;
        }

        private TrainerServer(string filesFolder)
        {
            _filesFolder = filesFolder;
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                try { Handle(ctx); }
                catch (Exception ex) { Reply(ctx, 500, ex.Message); }
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            if (ctx.Request.HttpMethod == "GET" && path.StartsWith("/downloads/"))
            {
                string file = Path.Combine(_filesFolder, Path.GetFileName(path));
                if (!File.Exists(file)) { Reply(ctx, 404, "not found"); return; }
                byte[] bytes = File.ReadAllBytes(file);
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
                return;
            }
            const string api = "/trainer-api/api/";
            if (ctx.Request.HttpMethod != "POST" || !path.StartsWith(api)) { Reply(ctx, 404, "not found"); return; }

            string body;
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            var request = Open(_ser.Deserialize<Dictionary<string, object>>(body));
            if (request == null) { Reply(ctx, 400, "bad signature"); return; }

            var answer = Answer(path.Substring(api.Length), request);
            if (answer == null) { Reply(ctx, 404, "not found"); return; }
            Reply(ctx, 200, Seal(_ser.Serialize(answer)));
        }

        private Dictionary<string, object> Answer(string endpoint, Dictionary<string, object> req)
        {
            string username = Text(req, "username");
            Account account;
            _accounts.TryGetValue(username, out account);
            switch (endpoint)
            {
                case "register":
                    if (!UsernameRule.IsMatch(username)) return Refuse("用户名需为3~24位字母/数字/中文");
                    if (Text(req, "password").Length < 6) return Refuse("密码至少6位");
                    if (account != null) return Refuse("该用户名已被注册");
                    account = new Account { Password = Text(req, "password") };
                    _accounts[username] = account;
                    return SessionOf(username, account);
                case "login":
                    if (account == null || account.Password != Text(req, "password")) return Refuse("用户名或密码错误");
                    return SessionOf(username, account);
                case "set-nickname":
                    if (account == null) return Refuse("用户不存在");
                    if (account.NicknameLocked) return Refuse("昵称已锁定，不可修改");
                    account.Nickname = Text(req, "nickname");
                    account.NicknameLocked = true;
                    return new Dictionary<string, object> { { "ok", true }, { "nickname", account.Nickname } };
                case "activate":
                    return Refuse("激活码无效或已被使用");
                case "verify":
                    return Refuse("授权无效");
                case "urge":
                    UrgeRequests.Add(req);
                    Console.WriteLine("urge: " + _ser.Serialize(req));
                    return new Dictionary<string, object> { { "ok", true } };
                default:
                    return null;
            }
        }

        private static Dictionary<string, object> SessionOf(string username, Account account)
        {
            return new Dictionary<string, object>
            {
                { "ok", true }, { "username", username }, { "nickname", account.Nickname }, { "nicknameLocked", account.NicknameLocked }
            };
        }

        private static Dictionary<string, object> Refuse(string message)
        {
            return new Dictionary<string, object> { { "ok", false }, { "message", message } };
        }

        private static string Text(Dictionary<string, object> req, string key)
        {
            object value;
            return req.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : "";
        }

        private static void Reply(HttpListenerContext ctx, int status, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        // ── The envelope: {iv, data, sig}; AES-256-CBC/PKCS7 and HMAC-SHA256 over ivHex + ":" + data ──

        private static byte[] KeyOf(string secret)
        {
            using (var sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes(secret));
        }

        private static string Signature(string ivHex, string data)
        {
            using (var hmac = new HMACSHA256(KeyOf(HmacSecret)))
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(ivHex + ":" + data))).Replace("-", "").ToLowerInvariant();
        }

        private static Aes Cipher(byte[] iv)
        {
            var aes = Aes.Create();
            aes.Key = KeyOf(AesSecret);
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }

        /// <summary>The request's JSON object, or null when the envelope is malformed or its signature does not match.</summary>
        private Dictionary<string, object> Open(Dictionary<string, object> env)
        {
            if (env == null) return null;
            string ivHex = Text(env, "iv"), data = Text(env, "data");
            if (ivHex.Length != 32 || Signature(ivHex, data) != Text(env, "sig").ToLowerInvariant()) return null;
            byte[] iv = new byte[16];
            for (int i = 0; i < 16; i++) iv[i] = Convert.ToByte(ivHex.Substring(i * 2, 2), 16);
            byte[] cipher = Convert.FromBase64String(data);
            using (var aes = Cipher(iv))
            using (var dec = aes.CreateDecryptor())
                return _ser.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(dec.TransformFinalBlock(cipher, 0, cipher.Length)));
        }

        private string Seal(string json)
        {
            byte[] iv = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(iv);
            byte[] plain = Encoding.UTF8.GetBytes(json);
            string data;
            using (var aes = Cipher(iv))
            using (var enc = aes.CreateEncryptor())
                data = Convert.ToBase64String(enc.TransformFinalBlock(plain, 0, plain.Length));
            string ivHex = BitConverter.ToString(iv).Replace("-", "").ToLowerInvariant();
            return _ser.Serialize(new Dictionary<string, string> { { "iv", ivHex }, { "data", data }, { "sig", Signature(ivHex, data) } });
        }
    }
}
