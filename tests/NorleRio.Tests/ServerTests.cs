/*
 * Runs TrainerServer in process on a free loopback port, shared through the class fixture by every
 * test in ServerTests, and points NORLERIO_API_URL and NORLERIO_UPDATE_URL at it before each test.
 * Each test calls CryptoLicense or HotUpdater as the program does and checks both the results and
 * what gets saved locally. The saved session and licence are cleared before and after every test.
 * Usernames are random because the server keeps its accounts in memory for the fixture's lifetime.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using NorleRio;
using NorleRio.Stubs;
using Xunit;

namespace NorleRio.Tests
{
    /// <summary>The stand-in server in process on a free local port, with the shipped update data and a manifest of the current version.</summary>
    public class ServerFixture : IDisposable
    {
        public readonly TrainerServer Server;
        public readonly string Prefix;

        public ServerFixture()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates");
            // current.json holds this build's version, so the update test has a manifest that is
            // never newer; WriteAllText needs the updates folder to exist already.
            File.WriteAllText(Path.Combine(folder, "current.json"), "{\"version\":\"" + HotUpdater.CurrentVersion + "\"}");
            Prefix = "http://127.0.0.1:" + FreePort() + "/";
            Server = TrainerServer.Start(Prefix, folder);
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system pick a free port; the probe is stopped again so the
            // server can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    /// <summary>Each job through CryptoLicense and HotUpdater, as the program calls them, against the stand-in.</summary>
    public class ServerTests : IClassFixture<ServerFixture>, IDisposable
    {
        private readonly ServerFixture _fixture;

        public ServerTests(ServerFixture fixture)
        {
            _fixture = fixture;
            Environment.SetEnvironmentVariable("NORLERIO_API_URL", fixture.Prefix + "trainer-api");
            Environment.SetEnvironmentVariable("NORLERIO_UPDATE_URL", fixture.Prefix + "downloads/version.json");
            CryptoLicense.ClearAuth();
            CryptoLicense.ClearLocalLicense();
        }

        public void Dispose()
        {
            CryptoLicense.ClearAuth();
            CryptoLicense.ClearLocalLicense();
        }

        private static string NewUsername()
        {
            // For example, "u" plus 12 hex digits makes a 13-character name, inside the server's 3
            // to 24 letters-and-digits rule.
            return "u" + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        private static void Register(string username)
        {
            AuthSession session;
            string error;
            Assert.True(CryptoLicense.Register(username, "secret123", out session, out error), error);
        }

        [Fact]
        public void RegisterSavesTheSessionAndRefusesATakenName()
        {
            string name = NewUsername();
            Register(name);
            var saved = CryptoLicense.LoadAuth();
            Assert.Equal(name, saved.Username);
            // A new account's nickname starts unlocked, so App would still show the sign-in dialog
            // for this saved session.
            Assert.False(saved.NicknameLocked);

            AuthSession again;
            string error;
            Assert.False(CryptoLicense.Register(name, "secret123", out again, out error));
            Assert.Equal("该用户名已被注册", error);
        }

        [Fact]
        public void LoginChecksThePassword()
        {
            string name = NewUsername();
            Register(name);
            AuthSession session;
            string error;
            Assert.True(CryptoLicense.Login(name, "secret123", out session, out error), error);
            Assert.Equal(name, session.Username);

            Assert.False(CryptoLicense.Login(name, "wrong-password", out session, out error));
            Assert.Equal("用户名或密码错误", error);
        }

        [Fact]
        public void SetNicknameLocksItOnce()
        {
            string name = NewUsername();
            Register(name);
            AuthSession updated;
            string error;
            Assert.True(CryptoLicense.SetNickname(name, "暗影统帅_4821", out updated, out error), error);
            var saved = CryptoLicense.LoadAuth();
            Assert.Equal("暗影统帅_4821", saved.Nickname);
            Assert.True(saved.NicknameLocked);

            // The first SetNickname locked the nickname, so a second call with a different one is
            // refused.
            Assert.False(CryptoLicense.SetNickname(name, "星际猎手_1000", out updated, out error));
            Assert.Equal("昵称已锁定，不可修改", error);
        }

        [Fact]
        public void ActivationIsRefusedAndNothingIsSaved()
        {
            LicenseInfo license;
            string message;
            Assert.False(CryptoLicense.TryActivateOnline("abcd-efgh", out license, out message));
            Assert.Null(license);
            Assert.Equal("激活码无效或已被使用", message);
            Assert.Null(CryptoLicense.LoadLocalLicense());
        }

        [Fact]
        public void RefusedVerificationClearsTheSavedLicense()
        {
            var lic = OfflineTests.SavedLicense(CryptoLicense.GetMachineHwid());
            string message;
            // The server refuses verify, so VerifyOnline returns false and deletes the saved
            // licence, the same path App's background check takes at startup.
            Assert.False(CryptoLicense.VerifyOnline(lic, out message));
            Assert.Equal("授权无效", message);
            Assert.Null(CryptoLicense.LoadLocalLicense());
        }

        [Fact]
        public void UrgeReachesTheServerWithTheSessionNickname()
        {
            string name = NewUsername();
            Register(name);
            AuthSession updated;
            string error;
            Assert.True(CryptoLicense.SetNickname(name, "铁血元帅_2024", out updated, out error), error);

            CryptoLicense.SendUrgeAsync("Test Game 1");
            // Takes the latest entry because UrgeRequests collects requests across the whole
            // fixture.
            var urge = _fixture.Server.UrgeRequests[_fixture.Server.UrgeRequests.Count - 1];
            Assert.Equal("Test Game 1", urge["game"]);
            // The request's username field must carry the nickname set above, not the account's
            // username.
            Assert.Equal("铁血元帅_2024", urge["username"]);
            Assert.Equal("催更", urge["kind"]);
        }

        [Fact]
        public async Task UpdateCheckComparesTheManifestVersion()
        {
            var newer = await HotUpdater.CheckForUpdateAsync();
            Assert.True(newer.Success, newer.Error);
            Assert.True(newer.HasUpdate);
            // Expects version.json to list 1.3.2 and to count as newer than
            // HotUpdater.CurrentVersion.
            Assert.Equal("1.3.2", newer.Manifest.version);

            // current.json holds exactly CurrentVersion, so the same comparison must report no
            // update.
            Environment.SetEnvironmentVariable("NORLERIO_UPDATE_URL", _fixture.Prefix + "downloads/current.json");
            var current = await HotUpdater.CheckForUpdateAsync();
            Assert.True(current.Success, current.Error);
            Assert.False(current.HasUpdate);
        }

        [Fact]
        public async Task UpdateCheckFailsWhenNoManifestCanBeRead()
        {
            // missing.json is never written, so the server answers 404 and the check must fail
            // with an error instead of reporting no update.
            Environment.SetEnvironmentVariable("NORLERIO_UPDATE_URL", _fixture.Prefix + "downloads/missing.json");
            var result = await HotUpdater.CheckForUpdateAsync();
            Assert.False(result.Success);
            Assert.False(result.HasUpdate);
            Assert.False(string.IsNullOrEmpty(result.Error));
        }
    }
}
