using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Tachyon
{
    /// <summary>The verdict on a license key. Info is set once the key parsed and its signature held.</summary>
    public sealed class LicenseStatus
    {
        public KeyResult Result { get; set; }
        public KeyInfo Info { get; set; }
        /// <summary>Technical detail for support, such as why the server couldn't be reached. May be null.</summary>
        public string Detail { get; set; }
        public bool Ok { get { return Result == KeyResult.Valid; } }
    }

    /// <summary>
    /// license.json in the data folder, written only by a successful activation. Online holds the
    /// online key the activation came from; a file without it is an old PC-code activation.
    /// </summary>
    public sealed class LicenseFile
    {
        /// <summary>The signed key the server issued for this PC.</summary>
        public string Key { get; set; }
        public string Online { get; set; }
        /// <summary>The latest time the clock was seen at, round-trip ("o") format, UTC. Never moves back.</summary>
        public string LastSeen { get; set; }
    }

    /// <summary>
    /// The licence gate. A key is activated once online: the server named by
    /// TACHYON_ACTIVATION_URL is sent the online key and this PC's code, and answers with a
    /// refusal or a key signed for this PC, which is checked here against the issuer's public key.
    /// </summary>
    public static class License
    {
        // The issuer's public key, as an exported CNG public blob. This copy was built without
        // one, so no signed key can be checked: any stored or returned key reads NotConfigured.
        private static readonly byte[] PublicKey = null;
        // How far the clock may sit behind a key's issue time or the last time seen before the
        // verdict is ClockBehind. Enough for a time-zone or sync slip, not for a rolled-back day.
        private static readonly TimeSpan ClockSlack = TimeSpan.FromHours(12);
        private const int ServerTimeoutMs = 15000;
        private static readonly object pcLock = new object();
        private static byte[] thisPc;
        private static bool pcRead;

        /// <summary>The last known status, as the licence panel and the main window show it.</summary>
        public static LicenseStatus Current { get; set; }

        // Worked out on every call, so it follows the data folder into the sandbox.
        private static string FilePath { get { return Path.Combine(Sys.DataDir, "license.json"); } }

        /// <summary>The activation server's address, read on every call; null when unset or not an http(s) address.</summary>
        private static string ServerUrl()
        {
            string value = Environment.GetEnvironmentVariable("TACHYON_ACTIVATION_URL");
            Uri uri;
            if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out uri)) return null;
            return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps ? uri.AbsoluteUri : null;
        }

        public static bool OnlineReady { get { return ServerUrl() != null; } }

        /// <summary>This PC's hardware ID, read once. Null when it can't be read.</summary>
        public static byte[] ThisPc()
        {
            lock (pcLock)
            {
                if (!pcRead) { thisPc = Keys.Hwid(); pcRead = true; }
                return thisPc;
            }
        }

        public static string MachineCode()
        {
            byte[] hwid = ThisPc();
            return hwid == null ? "unavailable (this PC's hardware ID can't be read)" : Keys.MachineCode(hwid);
        }

        private static ECDsa AppVerifier()
        {
            return PublicKey == null ? null : Keys.Verifier(PublicKey);
        }

        private static LicenseStatus Status(KeyResult result, KeyInfo info = null, string detail = null)
        {
            return new LicenseStatus { Result = result, Info = info, Detail = detail };
        }

        /// <summary>
        /// Checks a key for a PC at a time. Never throws. The signature is checked before any date
        /// rule, so a changed plan or date reads BadSignature.
        /// </summary>
        public static LicenseStatus Evaluate(string key, byte[] hwid, DateTime nowUtc, DateTime? lastSeenUtc, ECDsa verifier)
        {
            if (string.IsNullOrWhiteSpace(key)) return Status(KeyResult.None);
            byte[] bytes = Keys.Decode(key, Keys.Length);
            if (bytes == null || bytes[0] != Keys.Format || !Enum.IsDefined(typeof(Plan), (int)bytes[1])) return Status(KeyResult.Malformed);
            if (hwid == null || hwid.Length != Keys.HwidLength) return Status(KeyResult.NoHardwareId);
            if (verifier == null) return Status(KeyResult.NotConfigured);
            if (bytes[6] != hwid[0]) return Status(KeyResult.OtherPc);

            bool signed;
            try { signed = verifier.VerifyData(Keys.Signed(bytes, hwid), bytes.Skip(Keys.PayloadLength).ToArray(), HashAlgorithmName.SHA256); }
            catch (CryptographicException) { signed = false; }
            if (!signed) return Status(KeyResult.BadSignature);

            Plan plan = (Plan)bytes[1];
            DateTime issued = Keys.Issued(bytes);
            var info = new KeyInfo { Plan = plan, IssuedUtc = issued, ExpiresUtc = Keys.Expiry(plan, issued) };
            // Differences rather than shifted dates, so no stored time can overflow.
            if (issued - nowUtc > ClockSlack || (lastSeenUtc.HasValue && lastSeenUtc.Value - nowUtc > ClockSlack))
                return Status(KeyResult.ClockBehind, info);
            if (info.ExpiresUtc.HasValue && nowUtc >= info.ExpiresUtc.Value) return Status(KeyResult.Expired, info);
            return Status(KeyResult.Valid, info);
        }

        /// <summary>The stored licence at startup. Sets Current.</summary>
        public static LicenseStatus Check()
        {
            string path = FilePath;
            LicenseStatus status;
            if (!File.Exists(path)) status = Status(KeyResult.None);
            else
            {
                LicenseFile file = Read(path);
                DateTime now = DateTime.UtcNow;
                if (file == null) status = Status(KeyResult.Malformed);
                // Activations from before online keys stored no online key; they no longer open the app.
                else if (string.IsNullOrWhiteSpace(file.Online)) status = Status(KeyResult.Retired);
                else
                {
                    DateTime? seen = ParseTime(file.LastSeen);
                    using (ECDsa verifier = AppVerifier())
                        status = Evaluate(file.Key, ThisPc(), now, seen, verifier);
                    if (status.Ok)
                    {
                        file.LastSeen = (seen.HasValue && seen.Value > now ? seen.Value : now).ToString("o");
                        Write(path, file);
                    }
                }
            }
            Current = status;
            return status;
        }

        /// <summary>
        /// Activates typed text. Only an online key is taken; an old PC-code key is Retired whoever
        /// signed it. Saves and sets Current only on success, so a failed swap keeps the licence.
        /// </summary>
        public static LicenseStatus Activate(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return Status(KeyResult.None);
            string online = Keys.OnlineKey(text);
            if (online == null)
                return Status(Keys.Decode(text, Keys.Length) != null ? KeyResult.Retired : KeyResult.Malformed);

            string url = ServerUrl();
            if (url == null) return Status(KeyResult.NoServer);
            // The server is asked even when this PC's ID can't be read: its refusal is the plainer
            // answer, and a key it returns still has to pass the check below (NoHardwareId).
            byte[] hwid = ThisPc();
            string key;
            LicenseStatus answer = Ask(url, online, hwid, out key);
            if (answer != null) return answer;

            LicenseStatus status;
            using (ECDsa verifier = AppVerifier())
                status = Evaluate(key, hwid, DateTime.UtcNow, null, verifier);
            if (status.Ok)
            {
                Write(FilePath, new LicenseFile { Key = key, Online = online, LastSeen = DateTime.UtcNow.ToString("o") });
                Current = status;
            }
            return status;
        }

        /// <summary>
        /// Asks the server again about the stored activation, in the background after a good start.
        /// A definite refusal withdraws the licence, which an open main window reads and locks on;
        /// an unreachable server changes nothing.
        /// </summary>
        public static void Recheck()
        {
            string path = FilePath;
            string url = ServerUrl();
            LicenseFile file = File.Exists(path) ? Read(path) : null;
            if (url == null || file == null || string.IsNullOrWhiteSpace(file.Online)) return;
            string key;
            LicenseStatus answer = Ask(url, file.Online, ThisPc(), out key);
            if (answer == null || answer.Result == KeyResult.Offline) return;
            File.Delete(path);
            Current = answer;
        }

        /// <summary>
        /// One request to the activation server: a POST of JSON {"Key": online key, "Machine": PC
        /// code or null}. It answers JSON {"Result": ...}, a refusal (UnknownKey, InUse, Revoked),
        /// or {"Key": signed key for this PC}. Returns the refusal or Offline status, or null with
        /// the key set.
        /// </summary>
        private static LicenseStatus Ask(string url, string online, byte[] hwid, out string key)
        {
            key = null;
            var js = new JavaScriptSerializer();
            string reply;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Timeout = ServerTimeoutMs;
                request.ReadWriteTimeout = ServerTimeoutMs;
                byte[] body = Encoding.UTF8.GetBytes(js.Serialize(new Dictionary<string, string> { { "Key", online }, { "Machine", Keys.MachineCode(hwid) } }));
                using (Stream s = request.GetRequestStream()) s.Write(body, 0, body.Length);
                using (WebResponse response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    reply = reader.ReadToEnd();
            }
            catch (WebException e) { return Status(KeyResult.Offline, null, e.Message); }
            catch (IOException e) { return Status(KeyResult.Offline, null, e.Message); }

            Dictionary<string, object> answer = null;
            try { answer = js.Deserialize<Dictionary<string, object>>(reply); }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            object result, signed;
            if (answer != null && answer.TryGetValue("Result", out result))
            {
                if ("UnknownKey".Equals(result)) return Status(KeyResult.UnknownKey);
                if ("InUse".Equals(result)) return Status(KeyResult.InUse);
                if ("Revoked".Equals(result)) return Status(KeyResult.Revoked);
            }
            if (answer != null && answer.TryGetValue("Key", out signed) && signed is string && ((string)signed).Trim().Length > 0)
            {
                key = (string)signed;
                return null;
            }
            return Status(KeyResult.Offline, null, "The activation server gave no answer this version can read.");
        }

        private static LicenseFile Read(string path)
        {
            try { return new JavaScriptSerializer().Deserialize<LicenseFile>(File.ReadAllText(path)); }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        private static void Write(string path, LicenseFile file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(file));
        }

        private static DateTime? ParseTime(string text)
        {
            DateTime t;
            if (text == null || !DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out t)) return null;
            return t.ToUniversalTime();
        }

        /// <summary>What to tell the user about a status. Every result has its own wording.</summary>
        public static string Message(LicenseStatus s)
        {
            switch (s.Result)
            {
                case KeyResult.Valid: return s.Info != null ? "Activated. " + Summary(s.Info) + "." : "Activated.";
                case KeyResult.None: return "Enter or paste your license key.";
                case KeyResult.Malformed: return "That's not a Tachyon key. Check it and try again.";
                case KeyResult.OtherPc: return "This key was activated for another PC.";
                case KeyResult.BadSignature: return "This key has been altered or isn't genuine.";
                case KeyResult.Expired: return s.Info != null && s.Info.ExpiresUtc.HasValue
                    ? "This key expired on " + Expires(s.Info) + "." : "This key has expired.";
                case KeyResult.ClockBehind: return "This PC's clock is behind. Set the correct date and time, then try again.";
                case KeyResult.NoHardwareId: return "This PC's hardware ID can't be read, so the key can't be locked to it.";
                case KeyResult.NotConfigured: return "This copy of Tachyon has no key-checking key, so it can't accept keys.";
                case KeyResult.UnknownKey: return "The activation server doesn't know this key. Check it and try again.";
                case KeyResult.InUse: return "This key is already activated on another PC.";
                case KeyResult.Revoked: return "This key has been revoked.";
                case KeyResult.Offline: return "Can't reach the activation server. Check your internet connection and try again.";
                case KeyResult.NoServer: return "No activation server is set for this copy of Tachyon.";
                case KeyResult.Retired: return "PC code keys are retired. Enter your online key (XXXXX-XXXXX-XXXXX-XXXXX).";
                default: return s.Result.ToString();
            }
        }

        /// <summary>"Month plan, until 12 Jun 2025" or "Lifetime plan".</summary>
        public static string Summary(KeyInfo info)
        {
            return Keys.PlanName(info.Plan) + " plan" + (info.ExpiresUtc.HasValue ? ", until " + Expires(info) : "");
        }

        /// <summary>The expiry as a local date, or "Never".</summary>
        public static string Expires(KeyInfo info)
        {
            return info.ExpiresUtc.HasValue ? info.ExpiresUtc.Value.ToLocalTime().ToString("d MMM yyyy", CultureInfo.CurrentCulture) : "Never";
        }

        /// <summary>Roughly how long is left: "26 days", "5 hours", "40 minutes".</summary>
        public static string Left(TimeSpan left)
        {
            if (left.TotalDays >= 2) return (int)left.TotalDays + " days";
            if (left.TotalHours >= 2) return (int)left.TotalHours + " hours";
            if (left.TotalMinutes >= 2) return (int)left.TotalMinutes + " minutes";
            return left.TotalSeconds > 0 ? "Under 2 minutes" : "None";
        }
    }
}
