using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using Tachyon;
using Xunit;

namespace Tachyon.Tests
{
    // The licence gate through License and Keys as the app calls them. Signing and the hardware ID
    // need CNG and WMI (Windows only), so keys here are built in their shape with Encode and Group.
    [Collection("Tachyon")]
    public class LicenseTests : IDisposable
    {
        const string UrlVariable = "TACHYON_ACTIVATION_URL";
        const string OnlineKey = "1H8BS-55063-Z24RE-VP84T";
        readonly string savedUrl = Environment.GetEnvironmentVariable(UrlVariable);

        public LicenseTests()
        {
            Guard.Sandbox = true;
            Clear();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(UrlVariable, savedUrl);
            Clear();
        }

        static string LicensePath { get { return Path.Combine(Sys.DataDir, "license.json"); } }

        static void Clear()
        {
            if (File.Exists(LicensePath)) File.Delete(LicensePath);
        }

        // A retired PC-code key: the 114-character, 71-byte shape (format, lifetime plan, date,
        // hardware byte, signature), signed by nobody.
        static string PcCodeKey()
        {
            var bytes = new byte[Keys.Length];
            new Random(7).NextBytes(bytes);
            bytes[0] = Keys.Format;
            bytes[1] = (byte)Plan.Lifetime;
            return Keys.Group(Keys.Encode(bytes), 6);
        }

        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public void NoStoredKeyGivesNone()
        {
            Assert.Equal(KeyResult.None, License.Check().Result);
        }

        [Fact]
        public void MalformedKeyIsRefusedAndNotSaved()
        {
            var s = License.Activate("NOT-A-REAL-KEY");
            Assert.Equal(KeyResult.Malformed, s.Result);
            Assert.False(File.Exists(LicensePath));
        }

        [Fact]
        public void PcCodeKeyTypedInIsRetiredAndNotSaved()
        {
            string key = PcCodeKey();
            Assert.Equal(114, key.Replace("-", "").Length);
            var s = License.Activate(key);
            Assert.Equal(KeyResult.Retired, s.Result);
            Assert.False(s.Ok);
            Assert.Contains("online key", License.Message(s));
            Assert.False(File.Exists(LicensePath));
        }

        [Fact]
        public void StoredPcCodeActivationIsRetired()
        {
            File.WriteAllText(LicensePath, new JavaScriptSerializer().Serialize(
                new LicenseFile { Key = PcCodeKey(), LastSeen = DateTime.UtcNow.ToString("o") }));
            var s = License.Check();
            Assert.Equal(KeyResult.Retired, s.Result);
            Assert.Same(s, License.Current);
        }

        [Fact]
        public void KeyWithoutTheAppsOwnPublicKeyNeverPasses()
        {
            // A well-formed key for a readable PC: with no verifier (this copy has none) the verdict
            // stops at NotConfigured.
            var hwid = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 };
            Assert.Equal(KeyResult.NotConfigured, License.Evaluate(PcCodeKey(), hwid, DateTime.UtcNow, null, null).Result);
        }

        [Fact]
        public void OnlineKeyWithoutServerGivesNoServer()
        {
            Environment.SetEnvironmentVariable(UrlVariable, null);
            Assert.False(License.OnlineReady);
            var s = License.Activate(OnlineKey);
            Assert.Equal(KeyResult.NoServer, s.Result);
            Assert.False(File.Exists(LicensePath));
        }

        [Fact]
        public void OnlineKeysReadAsTyped()
        {
            Assert.Equal("1H8BS55063Z24REVP84T", Keys.OnlineKey(" 1h8bs-55063 z24re\r\nvp84t "));
            Assert.Equal("01100000000000000000", Keys.OnlineKey("OIL00-00000-00000-00000"));
            Assert.Null(Keys.OnlineKey("1H8BS-55063-Z24RE-VP84"));
            Assert.Null(Keys.OnlineKey("UUUUU-UUUUU-UUUUU-UUUUU"));
            Assert.Null(Keys.OnlineKey(Keys.MachineCode(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 })));
        }

        [Fact]
        public void PcCodeRoundTripsAndCatchesEveryTypo()
        {
            var hwid = new byte[] { 0x9E, 0x01, 0x7F, 0x40, 0xC3, 0x22, 0x10, 0xFF, 0x05 };
            string code = Keys.MachineCode(hwid);
            Assert.Equal(hwid, Keys.ParseMachineCode(code.ToLowerInvariant().Replace("-", "")));
            string bare = code.Replace("-", "");
            for (int n = 0; n < bare.Length; n++)
            {
                char c = bare[n] == 'Z' ? 'Y' : 'Z';
                Assert.Null(Keys.ParseMachineCode(bare.Substring(0, n) + c + bare.Substring(n + 1)));
            }
        }

        [Fact]
        public void PlaceholderSerialsAreRefused()
        {
            foreach (var p in new[] { "Default string", "To be filled by O.E.M.", "System Serial Number",
                                      "00000000-0000-0000-0000-000000000000", "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF",
                                      "03000200-0400-0500-0006-000700080009", "N/A", "  " })
                Assert.True(Keys.IsPlaceholder(p), p);
            Assert.False(Keys.IsPlaceholder("250555584601783"));
            Assert.False(Keys.IsPlaceholder("467C7041-9225-9F87-674F-BCFCE7EA43EA"));
        }

        [Fact]
        public void EveryResultHasItsOwnMessage()
        {
            var messages = Enum.GetValues(typeof(KeyResult)).Cast<KeyResult>()
                .Select(r => License.Message(new LicenseStatus { Result = r })).ToList();
            Assert.Equal(messages.Count, messages.Distinct().Count());
            var expired = new LicenseStatus { Result = KeyResult.Expired, Info = new KeyInfo { Plan = Plan.Week, IssuedUtc = DateTime.UtcNow.AddDays(-8), ExpiresUtc = DateTime.UtcNow.AddDays(-1) } };
            Assert.Contains("expired", License.Message(expired));
        }

        [Fact]
        public void ActivationAgainstTheRefusingStubGivesUnknownKey()
        {
            int port = FreePort();
            using (HttpListener stub = ActivationStub.Stub.Start(port))
            {
                Environment.SetEnvironmentVariable(UrlVariable, "http://127.0.0.1:" + port + "/");
                var s = License.Activate(OnlineKey);
                Assert.Equal(KeyResult.UnknownKey, s.Result);
                Assert.False(File.Exists(LicensePath));
            }
        }

        [Fact]
        public void RecheckRefusalWithdrawsTheStoredActivation()
        {
            File.WriteAllText(LicensePath, new JavaScriptSerializer().Serialize(
                new LicenseFile { Key = PcCodeKey(), Online = Keys.OnlineKey(OnlineKey), LastSeen = DateTime.UtcNow.ToString("o") }));
            int port = FreePort();
            using (HttpListener stub = ActivationStub.Stub.Start(port))
            {
                Environment.SetEnvironmentVariable(UrlVariable, "http://127.0.0.1:" + port + "/");
                License.Recheck();
            }
            Assert.False(File.Exists(LicensePath));
            Assert.Equal(KeyResult.UnknownKey, License.Current.Result);
        }

        [Fact]
        public void RecheckWithUnreachableServerKeepsTheActivation()
        {
            File.WriteAllText(LicensePath, new JavaScriptSerializer().Serialize(
                new LicenseFile { Key = PcCodeKey(), Online = Keys.OnlineKey(OnlineKey), LastSeen = DateTime.UtcNow.ToString("o") }));
            Environment.SetEnvironmentVariable(UrlVariable, "http://127.0.0.1:" + FreePort() + "/");
            License.Recheck();
            Assert.True(File.Exists(LicensePath));
        }
    }
}
