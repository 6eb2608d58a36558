using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Tachyon
{
    // How long a key runs. The number is the plan's code in byte 1 of a key.
    public enum Plan
    {
        Week     = 2,
        Month    = 3,
        Year     = 4,
        /// <summary>
        /// Lifetime is the one plan with no expiry.
        /// </summary>
        Lifetime = 5
    }

    public sealed class KeyInfo
    {
        public Plan Plan;
        public DateTime IssuedUtc;
        /// <summary>
        /// Null means the key has no expiry.
        /// </summary>
        public DateTime? ExpiresUtc;
    }

    /// <summary>
    /// Signed license keys and the codes around them. A key is 71 bytes: a 7-byte payload
    /// ([0] format, [1] plan, [2..5] issue time in Unix seconds, big-endian, [6] the first byte of
    /// the PC's hardware ID) and a 64-byte P-256 signature over the payload plus the whole 9-byte
    /// hardware ID. It is written in Crockford base32, 114 characters in groups of 6.
    /// </summary>
    public static class Keys
    {
        public const int Length = 71;
        public const int PayloadLength = 7;
        public const int HwidLength = 9;
        public const byte Format = 1;
        private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static readonly Plan[] Plans = { Plan.Week, Plan.Month, Plan.Year, Plan.Lifetime };

        /// <summary>When a key of this plan issued at this time runs out. Null for a lifetime key.</summary>
        public static DateTime? Expiry(Plan plan, DateTime issuedUtc)
        {
            switch (plan)
            {
                case Plan.Week: return issuedUtc.AddDays(7);
                case Plan.Month: return issuedUtc.AddMonths(1);
                case Plan.Year: return issuedUtc.AddYears(1);
                default: return null;
            }
        }

        public static string PlanName(Plan plan)
        {
            return plan.ToString();
        }

        /// <summary>The signing side, from an exported CNG private key. Only the key issuer holds one.</summary>
        public static ECDsa Signer(byte[] eccPrivateBlob)
        {
            return new ECDsaCng(CngKey.Import(eccPrivateBlob, CngKeyBlobFormat.EccPrivateBlob)) { HashAlgorithm = CngAlgorithm.Sha256 };
        }

        /// <summary>The checking side, from an exported CNG public key.</summary>
        public static ECDsa Verifier(byte[] eccPublicBlob)
        {
            return new ECDsaCng(CngKey.Import(eccPublicBlob, CngKeyBlobFormat.EccPublicBlob)) { HashAlgorithm = CngAlgorithm.Sha256 };
        }

        /// <summary>Builds and signs a key for one PC, grouped for typing.</summary>
        public static string Make(Plan plan, DateTime issuedUtc, byte[] hwid, ECDsa signer)
        {
            uint seconds = (uint)(issuedUtc - Epoch).TotalSeconds;
            byte[] payload = { Format, (byte)plan, (byte)(seconds >> 24), (byte)(seconds >> 16), (byte)(seconds >> 8), (byte)seconds, hwid[0] };
            byte[] signature = signer.SignData(Signed(payload, hwid), HashAlgorithmName.SHA256);
            return Group(Encode(payload.Concat(signature).ToArray()), 6);
        }

        /// <summary>What the signature covers: the payload, then the whole hardware ID.</summary>
        internal static byte[] Signed(byte[] payload, byte[] hwid)
        {
            return payload.Take(PayloadLength).Concat(hwid).ToArray();
        }

        /// <summary>The issue time carried in bytes 2 to 5. Any value lies inside DateTime's range.</summary>
        internal static DateTime Issued(byte[] key)
        {
            uint seconds = (uint)(key[2] << 24 | key[3] << 16 | key[4] << 8 | key[5]);
            return Epoch.AddSeconds(seconds);
        }

        /// <summary>
        /// Reads typed text: any case, spaces, line breaks and dashes, with O read as 0 and I and L
        /// as 1.
        /// </summary>
        private static string Normalize(string text)
        {
            if (text == null) return null;
            var sb = new StringBuilder(text.Length);
            foreach (char ch in text.ToUpperInvariant())
            {
                if (ch == ' ' || ch == '\t' || ch == '\r' || ch == '\n' || ch == '-') continue;
                sb.Append(ch == 'O' ? '0' : ch == 'I' || ch == 'L' ? '1' : ch);
            }
            return sb.ToString();
        }

        /// <summary>Crockford base32, no grouping. The spare bits at the end are zero.</summary>
        public static string Encode(byte[] bytes)
        {
            var sb = new StringBuilder((bytes.Length * 8 + 4) / 5);
            int buffer = 0, bits = 0;
            foreach (byte b in bytes)
            {
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    sb.Append(Alphabet[(buffer >> bits) & 31]);
                }
            }
            if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
            return sb.ToString();
        }

        /// <summary>
        /// Exactly length bytes, or null. Only one spelling decodes to a given key: the character
        /// count must fit and the spare bits must be zero, so no changed character goes unseen.
        /// </summary>
        public static byte[] Decode(string text, int length)
        {
            string s = Normalize(text);
            if (s == null || s.Length != (length * 8 + 4) / 5) return null;
            var bytes = new byte[length];
            int buffer = 0, bits = 0, n = 0;
            foreach (char ch in s)
            {
                int v = Alphabet.IndexOf(ch);
                if (v < 0) return null;
                buffer = ((buffer << 5) | v) & 0xFFFF;
                bits += 5;
                if (bits >= 8)
                {
                    bits -= 8;
                    if (n < length) bytes[n++] = (byte)(buffer >> bits);
                }
            }
            if ((buffer & ((1 << bits) - 1)) != 0) return null;
            return bytes;
        }

        /// <summary>Puts a dash after every size characters.</summary>
        public static string Group(string text, int size)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; i += size)
            {
                if (i > 0) sb.Append('-');
                sb.Append(text, i, Math.Min(size, text.Length - i));
            }
            return sb.ToString();
        }

        /// <summary>
        /// An online key as the server knows it: 20 Crockford characters, read like any typed key.
        /// Null when the text is not one.
        /// </summary>
        public static string OnlineKey(string text)
        {
            string s = Normalize(text);
            if (s == null || s.Length != 20 || s.Any(ch => Alphabet.IndexOf(ch) < 0)) return null;
            return s;
        }

        /// <summary>
        /// This PC's code for support: the 9-byte hardware ID and a CRC-8 of it, 16 characters in
        /// groups of 4. Null without an ID.
        /// </summary>
        public static string MachineCode(byte[] hwid)
        {
            if (hwid == null) return null;
            return Group(Encode(hwid.Concat(new[] { Crc8(hwid) }).ToArray()), 4);
        }

        /// <summary>
        /// The hardware ID back from a PC code, or null. The CRC catches every single changed
        /// character, since one character spans at most 5 bits.
        /// </summary>
        public static byte[] ParseMachineCode(string text)
        {
            byte[] bytes = Decode(text, HwidLength + 1);
            if (bytes == null) return null;
            byte[] hwid = bytes.Take(HwidLength).ToArray();
            return Crc8(hwid) == bytes[HwidLength] ? hwid : null;
        }

        private static byte Crc8(byte[] data)
        {
            int crc = 0;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (crc & 0x80) != 0 ? ((crc << 1) ^ 0x07) & 0xFF : (crc << 1) & 0xFF;
            }
            return (byte)crc;
        }

        /// <summary>
        /// This PC's hardware ID: the first 9 bytes of a SHA-256 over the firmware's system UUID,
        /// board serial and BIOS serial, placeholders left out. Null when none is usable or WMI
        /// can't be read.
        /// </summary>
        public static byte[] Hwid()
        {
            var parts = new List<string>();
            try
            {
                foreach (string[] q in new[]
                {
                    new[] { "Win32_ComputerSystemProduct", "UUID" },
                    new[] { "Win32_BaseBoard", "SerialNumber" },
                    new[] { "Win32_BIOS", "SerialNumber" },
                })
                {
                    using (var search = new ManagementObjectSearcher(@"root\cimv2", "SELECT " + q[1] + " FROM " + q[0]))
                    using (ManagementObjectCollection found = search.Get())
                        foreach (ManagementObject o in found)
                        {
                            string value = o[q[1]] as string;
                            if (!IsPlaceholder(value)) parts.Add(q[0] + "=" + value.Trim().ToUpperInvariant());
                        }
                }
            }
            catch (ManagementException) { return null; }
            catch (COMException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (NotImplementedException) { return null; }
            catch (PlatformNotSupportedException) { return null; }
            if (parts.Count == 0) return null;
            using (var sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", parts))).Take(HwidLength).ToArray();
        }

        // What firmware reports when the maker never filled a serial in.
        private static readonly string[] Placeholders =
        {
            "Default string", "To be filled by O.E.M.", "System Serial Number",
            "03000200-0400-0500-0006-000700080009", "N/A",
        };

        /// <summary>
        /// True for a blank serial, a maker's filler text, or one character repeated (the all-0 and
        /// all-F UUIDs). Such values are shared by many PCs and never identify one.
        /// </summary>
        public static bool IsPlaceholder(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return true;
            string v = value.Trim();
            string bare = v.Replace("-", "").Replace(" ", "");
            if (bare.Length == 0 || bare.All(ch => char.ToUpperInvariant(ch) == char.ToUpperInvariant(bare[0]))) return true;
            return Placeholders.Any(p => string.Equals(p, v, StringComparison.OrdinalIgnoreCase));
        }
    }
}
