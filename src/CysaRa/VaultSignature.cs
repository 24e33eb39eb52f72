/*
 * Parses a small JSON envelope naming a format, key, algorithm, base64 manifest and base64
 * signature, then accepts the manifest only if it carries a valid RSA PKCS#1 v1.5 SHA-256
 * signature from one of the built-in public keys. Open chains Read, which handles syntax, size
 * limits and base64, with Check, which enforces format 1, the algorithm name, non-empty fields and
 * a known key before calling Verify for the arithmetic. A rejection comes back as null or false
 * with a readable reason in the out parameter, so callers can report why a pack was refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace CysaRa
{
    /// <summary>
    /// Reads a signed pack envelope and verifies its manifest against the keys this build knows,
    /// using RSA PKCS#1 v1.5 over SHA-256. Verification needs public keys only.
    /// </summary>
    internal static class VaultSignature
    {
        internal const string Algorithm = "RSA-PKCS1-SHA256";
        /// <summary>
        /// Manifest limit in bytes (4 MiB); Read also rejects envelope text longer than twice this
        /// many characters before parsing.
        /// </summary>
        internal const int MaxBytes = 4194304;

        /// <summary>Returns the manifest when the pack is signed by a known key, otherwise null and the reason.</summary>
        internal static byte[] Open(string envelopeText, VaultKey[] keys, out string why)
        {
            VaultEnvelope envelope = Read(envelopeText, out why);
            if (envelope == null) return null;
            // Read can succeed with a null manifest or signature; Check is what rejects those.
            if (!Check(envelope, keys, out why)) return null;
            return envelope.Manifest;
        }

        internal static bool Check(VaultEnvelope envelope, VaultKey[] keys, out string why)
        {
            why = "";
            if (envelope == null)
            {
                why = "there is no pack";
                return false;
            }
            if (envelope.Format != 1)
            {
                why = "the pack is in format " + envelope.Format.ToString(CultureInfo.InvariantCulture) + ", which this build does not read";
                return false;
            }
            if (!string.Equals(envelope.Alg, Algorithm, StringComparison.Ordinal))
            {
                why = "the pack is signed with " + (string.IsNullOrEmpty(envelope.Alg) ? "nothing" : envelope.Alg) + ", not " + Algorithm;
                return false;
            }
            if (envelope.Manifest == null || envelope.Manifest.Length == 0)
            {
                why = "the pack holds no manifest";
                return false;
            }
            if (envelope.Signature == null || envelope.Signature.Length == 0)
            {
                why = "the pack is not signed";
                return false;
            }

            // Key ids match ordinally and the first matching entry wins, so a duplicate id later
            // in the array is never used.
            VaultKey key = null;
            if (keys != null)
            {
                foreach (VaultKey candidate in keys)
                {
                    if (candidate != null && string.Equals(candidate.Id, envelope.Key, StringComparison.Ordinal))
                    {
                        key = candidate;
                        break;
                    }
                }
            }
            if (key == null)
            {
                why = "the pack is signed with a key this build does not know (" + (string.IsNullOrEmpty(envelope.Key) ? "none named" : envelope.Key) + ")";
                return false;
            }
            if (!Verify(envelope.Manifest, envelope.Signature, key))
            {
                why = "the signature does not match the manifest, so the pack was changed after it was signed or was never signed by " + key.Id;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Standard PKCS#1 v1.5 verification with SHA-256: the signature is raised to the public exponent
        /// and compared, in constant time, with the padded DigestInfo of the data's hash.
        /// </summary>
        internal static bool Verify(byte[] data, byte[] signature, VaultKey key)
        {
            if (data == null || signature == null || key == null || key.Modulus == null || key.Exponent == null)
                return false;
            // Leading zero bytes are stripped so the byte length gives the real modulus size; 256
            // bytes, a 2048-bit key, is the least accepted, and the signature must be exactly that
            // long.
            byte[] modulusBytes = Trim(key.Modulus);
            int size = modulusBytes.Length;
            if (size < 256 || signature.Length != size)
                return false;
            BigInteger modulus = Unsigned(modulusBytes);
            BigInteger exponent = Unsigned(key.Exponent);
            BigInteger value = Unsigned(signature);
            // A signature of zero or at least the modulus is not a valid RSA value and is refused
            // before the ModPow.
            if (value.Sign <= 0 || value >= modulus)
                return false;
            // Left-pads the result to size bytes so it lines up byte for byte with expected; null
            // means it would not fit.
            byte[] decoded = Fixed(BigInteger.ModPow(value, exponent, modulus), size);
            if (decoded == null)
                return false;

            byte[] hash;
            using (SHA256 sha = SHA256.Create())
            {
                hash = sha.ComputeHash(data);
            }
            byte[] expected = new byte[size];
            // Layout is 00 01, padding bytes of FF, 00, the DigestInfo prefix, then the 32 hash
            // bytes; for a 256-byte modulus the padding is 256 minus 3 minus the prefix length
            // minus 32.
            int tail = Sha256Prefix.Length + hash.Length;
            int padding = size - tail - 3;
            // PKCS#1 v1.5 needs at least eight padding bytes, so a modulus too small for the tail
            // is refused.
            if (padding < 8)
                return false;
            expected[0] = 0;
            expected[1] = 1;
            for (int i = 0; i < padding; i++)
                expected[2 + i] = 0xFF;
            expected[2 + padding] = 0;
            Buffer.BlockCopy(Sha256Prefix, 0, expected, 3 + padding, Sha256Prefix.Length);
            Buffer.BlockCopy(hash, 0, expected, 3 + padding + Sha256Prefix.Length, hash.Length);

            // XORs accumulate over all size bytes without an early exit; any differing bit leaves
            // difference non-zero.
            int difference = 0;
            for (int i = 0; i < size; i++)
                difference |= decoded[i] ^ expected[i];
            return difference == 0;
        }

        /// <summary>Lower-case hex SHA-256 of the data; null counts as empty.</summary>
        internal static string Sha256Hex(byte[] data)
        {
            // Each hash byte becomes two lower-case hex digits, so the result is always 64
            // characters.
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(data ?? new byte[0]);
                StringBuilder text = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    text.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return text.ToString();
            }
        }

        private static byte[] Trim(byte[] raw)
        {
            // Stops one byte short of the end so an all-zero input keeps a single zero byte rather
            // than becoming empty; e.g. 257 bytes starting with 00 become 256.
            int start = 0;
            while (start < raw.Length - 1 && raw[start] == 0) start++;
            if (start == 0) return raw;
            byte[] trimmed = new byte[raw.Length - start];
            Buffer.BlockCopy(raw, start, trimmed, 0, trimmed.Length);
            return trimmed;
        }

        private static BigInteger Unsigned(byte[] bigEndian)
        {
            // Reverses to little-endian and leaves one extra zero as the top byte so BigInteger
            // reads the value as non-negative: big-endian {0x80} becomes {0x80, 0x00}, which is
            // 128, not -128.
            byte[] littleEndian = new byte[bigEndian.Length + 1];
            for (int i = 0; i < bigEndian.Length; i++)
                littleEndian[i] = bigEndian[bigEndian.Length - 1 - i];
            return new BigInteger(littleEndian);
        }

        private static byte[] Fixed(BigInteger value, int size)
        {
            // ToByteArray is little-endian and may end in a zero sign byte; trailing zeros are
            // dropped before the length check, then the bytes are written back reversed and
            // right-aligned, leaving leading zeros.
            byte[] littleEndian = value.ToByteArray();
            int length = littleEndian.Length;
            while (length > 0 && littleEndian[length - 1] == 0) length--;
            if (length > size) return null;
            byte[] result = new byte[size];
            for (int i = 0; i < length; i++)
                result[size - 1 - i] = littleEndian[i];
            return result;
        }

        /// <summary>Reads the envelope. The caller decides what the key is worth afterwards.</summary>
        internal static VaultEnvelope Read(string text, out string why)
        {
            why = "";
            if (string.IsNullOrEmpty(text))
            {
                why = "the pack is empty";
                return null;
            }
            // Checked before parsing, so oversized input is refused without building the field
            // map.
            if (text.Length > MaxBytes * 2)
            {
                why = "the pack is too big to be real";
                return null;
            }

            Dictionary<string, string> fields;
            try
            {
                fields = Flat(text);
            }
            catch (FormatException overflow)
            {
                why = "the pack is not readable JSON (" + overflow.Message + ")";
                return null;
            }

            VaultEnvelope envelope = new VaultEnvelope();
            // Format is kept as raw scalar text, so "format": 1 and "format": "1" both parse to 1;
            // a missing or non-integer value ends the read.
            if (!fields.TryGetValue("format", out string format) || !int.TryParse(format, NumberStyles.Integer, CultureInfo.InvariantCulture, out envelope.Format))
            {
                why = "the pack says no format";
                return null;
            }
            // A missing key or alg becomes an empty string, which Check then reports as unknown or
            // wrong.
            fields.TryGetValue("key", out envelope.Key);
            fields.TryGetValue("alg", out envelope.Alg);
            envelope.Key = envelope.Key ?? "";
            envelope.Alg = envelope.Alg ?? "";

            try
            {
                // A missing or empty manifest or signature becomes null rather than an error; only
                // bad base64 fails here.
                envelope.Manifest = fields.TryGetValue("manifest", out string contents) && !string.IsNullOrEmpty(contents)
                    ? Convert.FromBase64String(contents)
                    : null;
                envelope.Signature = fields.TryGetValue("signature", out string signed) && !string.IsNullOrEmpty(signed)
                    ? Convert.FromBase64String(signed)
                    : null;
            }
            catch (FormatException)
            {
                why = "the pack's manifest or signature is not base64";
                return null;
            }

            // Only the decoded manifest is capped; the signature length is checked against the key
            // in Verify.
            if (envelope.Manifest != null && envelope.Manifest.Length > MaxBytes)
            {
                why = "the manifest is too big to be real";
                return null;
            }
            return envelope;
        }

        /// <summary>
        /// Parses the outer flat JSON object into name/value pairs; only strings and bare scalars are accepted.
        /// </summary>
        private static Dictionary<string, string> Flat(string s)
        {
            // Ordinal keys, so field names are case-sensitive: "Format" is not "format".
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
            int i = 0;
            Skip(s, ref i);
            // A byte order mark is skipped if it is the first non-whitespace character.
            if (i < s.Length && s[i] == '\uFEFF')
            {
                i++;
                Skip(s, ref i);
            }
            Expect(s, ref i, '{');
            Skip(s, ref i);
            // An empty object gives an empty map, which Read then refuses for lacking a format.
            if (i < s.Length && s[i] == '}') return values;
            while (true)
            {
                Skip(s, ref i);
                // A trailing comma fails here, since Str expects an opening quote.
                string name = Str(s, ref i);
                Skip(s, ref i);
                Expect(s, ref i, ':');
                Skip(s, ref i);
                string field;
                if (i < s.Length && s[i] == '"')
                {
                    field = Str(s, ref i);
                }
                else
                {
                    int start = i;
                    while (i < s.Length && "+-0123456789.eEtrufalsn".IndexOf(s[i]) >= 0) i++;
                    if (start == i) throw new FormatException("only strings and numbers belong in the envelope");
                    field = s.Substring(start, i - start);
                }
                // A repeated name is refused rather than letting the later value win.
                if (values.ContainsKey(name)) throw new FormatException("the envelope names " + name + " twice");
                values[name] = field;
                Skip(s, ref i);
                if (i >= s.Length || s[i] != ',') break;
                i++;
            }
            Expect(s, ref i, '}');
            Skip(s, ref i);
            // Anything after the closing brace other than whitespace is refused.
            if (i != s.Length) throw new FormatException("there is more after the envelope");
            return values;
        }

        private static void Skip(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        private static void Expect(string s, ref int i, char c)
        {
            if (i >= s.Length || s[i] != c) throw new FormatException("expected " + c);
            i++;
        }

        private static string Str(string s, ref int i)
        {
            Expect(s, ref i, '"');
            StringBuilder text = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return text.ToString();
                if (c != '\\')
                {
                    text.Append(c);
                    continue;
                }
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e)
                {
                    case 'n':
                        text.Append('\n');
                        break;
                    case 't':
                        text.Append('\t');
                        break;
                    case 'r':
                        text.Append('\r');
                        break;
                    case 'u':
                        if (i + 4 > s.Length) throw new FormatException("a broken escape");
                        // Hex that Convert cannot parse throws FormatException, which Read reports
                        // as unreadable JSON.
                        text.Append((char)Convert.ToInt32(s.Substring(i, 4), 16));
                        i += 4;
                        break;
                    default:
                        text.Append(e);
                        break;
                }
            }
            throw new FormatException("a string that never ends");
        }

        /// <summary>The public keys a pack may be signed with.</summary>
        internal static readonly VaultKey[] Keys = new[]
        {
            new VaultKey("odin-vault-1", "2wEuQJvCW14P4QySwz3UhcBgApZuXhgm60Ej1OK6OdstlNG2DjcJi/NhXwrVRHPxeJJQZfmcWFml1zSzwQMDEqOUX0P7iJFzNeZ3E/TFG3c+37avEjvU87y6Ms5zb3hqQ3GHUOf1Bjq3Ep6QYC/5V60C6SNh0WVthF/+H2VGbXPYTVbmyUD5oCK4H25nxQ6591M0QNra7Rikp0hI47QfCke9PhoWobtsmgO/V1HMPq6KLIGgAP/aoCPWphIA2zDxDbXfHnXOtU39dnO2KgsBRT64gpbhNhRwJjfjWYAXrKCmCADp0eKX8GYQ4wknDOXN9hZ3phqreGpNGG2lp8kYkepmA0o9laCcMSNy5htQlpTKTYWGqznyb+genfIQcAGX3cMZaAqw9XH8pn5KcgmqaStRS0j53805tSUrxlbdWem/2Uca74J+D39fDhNDEZtoh9NJg54lR0sHcBiVUElwjrgHyTJrL+qxB4yTJ6o/SP+/Y2eZXoRuIFlURLXEpS3j", "AQAB"),
            new VaultKey("odin-vault-2", "ofMQVlLYrAICtny8fQDWfXI5QoV1D727/Y1vgM3k8yD9JfxKymLo7WQaUpuf76ZkGdBzEAcaSznp2wej1Tz8STbsxq+9Kz3DqKzUAdhpy1GlmJA2Awf7uIRDwEpr96DPoVSYavtqI1gTCqc8v/6C+MboUR6a1bPovO1vrTfieqqadO8h/1W1UfOv3wWo7/8vKzieBp28wuPKJKDq+VFTGhT6ti5t0KP8jn+xwfISqCQKh/ehajCAtZPqowM8Mr5uBj1clZZ78drKaNp17fBBz7KLXh60LczGWPJBNr9B2Nl1ghJWYoIjhAsFXMFaEIE3rgQd749MAo+ARUCN6A3ahmkP9ZBigy8rZnX/oqWeBhin/zrpv3hGLNpoxqFGmNEpwPG5yCRJ6I6M35m5YhyoOjjndAXcdRcCYQcM2aWyZVGDh0l21I0kcpaDk7bjOS1Y27x7jJf4snie0fj1KJy9jvPyh5+p4tLBqgiyv7+a4N2r3fUJG+A4ol8hTWjk6/Sz", "AQAB"),
        };

        /// <summary>The DER DigestInfo prefix for SHA-256 used in PKCS#1 v1.5 signatures.</summary>
        private static readonly byte[] Sha256Prefix = {
            0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05,
            0x00, 0x04, 0x20
        };
    }
}
