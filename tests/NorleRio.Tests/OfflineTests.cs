/*
 * Points NORLERIO_API_URL at a loopback port that FreePort found free and then released, so
 * CryptoLicense's requests fail to connect, and checks what the client does with no server. Each
 * test starts and ends with the local licence cleared. Parallel test runs are disabled for the
 * whole assembly because the tests share environment variables and saved files.
 */
using System;
using NorleRio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorleRio.Tests
{
    /// <summary>CryptoLicense with NORLERIO_API_URL pointing at a local port where nothing listens.</summary>
    public class OfflineTests : IDisposable
    {
        public OfflineTests()
        {
            Environment.SetEnvironmentVariable("NORLERIO_API_URL", "http://127.0.0.1:" + ServerFixture.FreePort() + "/trainer-api");
            CryptoLicense.ClearLocalLicense();
        }

        public void Dispose()
        {
            CryptoLicense.ClearLocalLicense();
        }

        internal static LicenseInfo SavedLicense(string hwid)
        {
            var lic = new LicenseInfo { Code = "TEST-CODE", Hwid = hwid, Tier = "VIP", ExpiresAt = "PERMANENT", ActivatedAt = "2026-01-01T00:00:00Z" };
            CryptoLicense.SaveLocalLicense(lic);
            return lic;
        }

        [Fact]
        public void SavedLicenseLoadsBackOnlyOnTheMachineItWasBoundTo()
        {
            SavedLicense(CryptoLicense.GetMachineHwid());
            var loaded = CryptoLicense.LoadLocalLicense();
            Assert.NotNull(loaded);
            Assert.Equal("TEST-CODE", loaded.Code);
            Assert.Equal("PERMANENT", loaded.ExpiresAt);

            // The second save binds the licence to a fixed hwid instead of this machine's, so
            // loading must reject it.
            SavedLicense("0123456789ABCDEF0123456789ABCDEF");
            Assert.Null(CryptoLicense.LoadLocalLicense());
        }

        [Fact]
        public void LoginReportsTheConnectionFailureWhenTheServerIsUnreachable()
        {
            AuthSession session;
            string error;
            Assert.False(CryptoLicense.Login("someone", "secret123", out session, out error));
            Assert.Null(session);
            Assert.StartsWith("连接服务器失败", error);
        }

        [Fact]
        public void VerifyOnlineTrustsTheSavedLicenseWhenTheServerIsUnreachable()
        {
            var lic = SavedLicense(CryptoLicense.GetMachineHwid());
            string message;
            // With no reachable server, VerifyOnline returns true and keeps the saved licence,
            // unlike the refused case in ServerTests, which clears it.
            Assert.True(CryptoLicense.VerifyOnline(lic, out message));
            Assert.NotNull(CryptoLicense.LoadLocalLicense());
        }
    }
}
