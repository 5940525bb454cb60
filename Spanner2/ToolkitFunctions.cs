/*
 * A static grab bag of helpers: random and deterministic ID strings, reversible byte scrambling
 * with Base64 output, a name-to-GUID-shaped encoding, email checks, HTTP probes and a linear fit.
 * En and De share Trans and Swap, which both derive their byte offsets and block permutations from
 * PN of the same key, so a string only decodes with the key it was encoded with. SE8/ES8 and
 * SE16/ES16 are separate matched pairs built on a position counter instead of a key. Name2Guid and
 * Guid2Name are inverses built on the AlphaNum and LowerAlphNum digit mappings further down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Spanner2.Properties;

namespace Spanner2
{
    public static class ToolkitFunctions
    {
        /// <summary>
        /// Turns each UTF-8 byte of the key into two digits, byte / 9 and byte % 9, so 'S' (83)
        /// yields 9 and 2; the result has twice as many entries as the key has bytes, first digits
        /// range 0 to 28 and second digits 0 to 8.
        /// </summary>
        public static int[] PN(string key)
        {
            List<int> aa = new List<int>();
            // An empty key falls back to the saved settings guid and then to a fixed word, so the
            // returned array is never empty.
            if (string.IsNullOrEmpty(key)) key = Settings.Default.guid;
            if (string.IsNullOrEmpty(key)) key = "Spanner";
            byte[] b = Encoding.UTF8.GetBytes(key);
            foreach (byte i in b)
            {
                aa.Add(i / 9);
                aa.Add(i % 9);
            }
            return aa.ToArray();
        }
        public static string ToBase24(byte[] bytes)
        {
            // The bytes are read as an unsigned little-endian number, so trailing zero bytes do
            // not change the result.
            BigInteger num = new BigInteger(bytes, isUnsigned: true);
            // Zero would skip the loop and give an empty string, so it is mapped to the first
            // digit, 'a'.
            if (num.IsZero)
                return "abcdefghijkmnpqrstuvwxyz"[0].ToString();

            StringBuilder sb = new StringBuilder();

            while (num > 0)
            {
                // Digits come from a 24-letter alphabet without 'l' and 'o'; for the single byte
                // 25, DivRem gives remainder 1 ('b') with quotient 1, then remainder 1 again
                // ('b'), so the reversed result is "bb".
                num = BigInteger.DivRem(num, 24, out BigInteger remainder);
                sb.Append("abcdefghijkmnpqrstuvwxyz"[(int)remainder]);
            }

            // Digits were produced least significant first; reverse them
            char[] result = sb.ToString().ToCharArray();
            Array.Reverse(result);
            return new string(result);
        }
        /// <summary>
        /// The same oldId and salt always give the same eight-letter ID, because the only input is
        /// their SHA-256 hash.
        /// </summary>
        public static string DeterministicBase24NewID(string oldId, string salt)
        {
            using var sha = SHA256.Create();

            string hex = BitConverter.ToString(
                             sha.ComputeHash(
                                 Encoding.UTF8.GetBytes(oldId + salt)))
                         .Replace("-", "").ToLower();

            // Fifteen hex digits fit in 60 bits, so the parsed seed is always non-negative in a
            // long.
            long seed = Convert.ToInt64(hex.Substring(0, 15), 16);  // 60 bits

            var sb = new StringBuilder();
            // Only eight base-24 digits are taken, least significant first and not reversed, so
            // only the low part of the seed reaches the ID.
            for (int i = 0; i < 8; i++)
            {
                int idx = (int)(seed % 24);
                sb.Append("abcdefghijkmnpqrstuvwxyz"[idx]);
                seed /= 24;
            }
            return sb.ToString();
        }
        public static async Task<bool> RemoteFileExistsAsync(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            try
            {
                // Fast HEAD; don’t throw on non-success codes
                using var req = new HttpRequestMessage(HttpMethod.Head, url);
                // HEAD avoids downloading the body; any status outside 2xx returns false, and an
                // exception (bad URL, network failure) is also reported as false.
                using var resp = await App.WebClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
                return resp.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }
        public static async Task PhPEmail(string phpAddress, string recipient, string sender, string subject, List<string> lines)
        {
            var values = new Dictionary<string, string>();
            values.Add("to", recipient);
            // Characters at or above 256 are dropped from the subject before it is posted.
            values.Add("subject", new string(subject.Where(c => c < 256).ToArray()));
            values.Add("sender", sender);
            // Lines are posted as line1, line2 and onward, one-based, each HTML-encoded; none of
            // these keys can collide with to, subject or sender.
            for (int i = 1; i <= lines.Count; i++) values.Add("line" + i.ToString(), HttpUtility.HtmlEncode(lines[i - 1]));
            var content = new FormUrlEncodedContent(values);
            var response = await App.WebClient.PostAsync(phpAddress, content);
            var responseString = await response.Content.ReadAsStringAsync();
        }
        public static bool IsValidEmail(string email)
        {
            string cleanEmail = email.Trim();
            // A trailing dot is rejected up front, and so is any character above 255.
            if (cleanEmail.EndsWith(".")) return false;
            if (cleanEmail.Any(c => c > 255)) return false;
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == cleanEmail;
            }
            catch
            {
                return false;
            }
        }
        public static string RandomLowerSafeString(int len)
        {
            string lists = "abcdefghijkmnpqrstuvwxyz";
            List<string> charR = new List<string>();
            for (int i = 0; i < len; i++)
            {
                // Uses the cryptographic generator with the 24-letter alphabet that leaves out 'l'
                // and 'o'; a length of zero or less gives an empty string.
                int r1 = RandomNumberGenerator.GetInt32(24);
                string rs = lists.Substring(r1, 1);
                charR.Add(rs);
            }
            return string.Concat(charR);
        }
        public static string RandomLowerAlphaNumericSafeString(int len)
        {
            string lists = "abcdefghijkmnpqrstuvwxyz23456789";
            List<string> charR = new List<string>();
            //first one must be alpha
            for (int i = 0; i < len; i++)
            {
                // The first index is drawn from the 24 letters only and later ones from all 32
                // entries, which adds the digits 2 to 9.
                int r1 = i == 0 ? RandomNumberGenerator.GetInt32(24) : RandomNumberGenerator.GetInt32(32);
                string rs = lists.Substring(r1, 1);
                charR.Add(rs);
            }
            return string.Concat(charR);
        }
        public static string RandUpperSafeString(int len)
        {
            List<char> chars = new List<char>();
            System.Random r = new Random();
            while (chars.Count < len)
            {
                char chr = (char)r.Next(65, 91);
                // Rejection keeps I, O and Q out, so each character is one of 23 letters; the loop
                // runs until len characters are kept.
                if (chr == 'I' || chr == 'O' || chr == 'Q') continue;
                chars.Add(chr);
            }
            return new string(chars.ToArray());
        }
        public static string RandAlphNumString(int len)
        {
            System.Random random = new System.Random();

            // Next(48, 110) yields 62 values: 48 to 57 stay '0' to '9', 58 to 83 shift by 7 to 'A'
            // to 'Z', and 84 to 109 shift by 13 to 'a' to 'z'.
            return new string(Enumerable.Range(0, len)
              .Select(i => random.Next(48, 110))
              .Select(i => (char)(i < 58 ? i : i > 83 ? i + 13 : i + 7))
              .ToArray()); ;
        }
        public static string RandUpperString(int len)
        {
            System.Random random = new System.Random();

            return new string(Enumerable.Range(0, len)
              .Select(i => (char)random.Next(65, 91)).ToArray());
        }
        public static string SE16(string s, bool httpFriendly)
        {
            int c = 1;
            // The counter is post-incremented inside the test, so byte 0 gets +2, byte 1 gets -3,
            // byte 2 gets +4, and so on, wrapping through the byte cast; ES16 reverses this on
            // UTF-16 bytes.
            if (httpFriendly) return Convert.ToBase64String(
                    Encoding.Unicode.GetBytes(s).Select(b => (byte)((c++ % 2 == 0) ? b - (c % 256) : b + (c % 256))).ToArray())
                .Replace("=", String.Empty).Replace("+", "-").Replace("/", "_");
            else return Convert.ToBase64String(
                    Encoding.Unicode.GetBytes(s).Select(b => (byte)((c++ % 2 == 0) ? b - (c % 256) : b + (c % 256))).ToArray())
                .Replace("=", String.Empty);
        }
        public static string SE8(string s, bool httpFriendly)
        {
            int c = 1;
            // Same alternating offsets as SE16 but on UTF-8 bytes; only ES8 decodes this output.
            if (httpFriendly) return Convert.ToBase64String(
                    Encoding.UTF8.GetBytes(s).Select(b => (byte)((c++ % 2 == 0) ? b - (c % 256) : b + (c % 256))).ToArray())
                .Replace("=", String.Empty).Replace("+", "-").Replace("/", "_");
            else return Convert.ToBase64String(
                    Encoding.UTF8.GetBytes(s).Select(b => (byte)((c++ % 2 == 0) ? b - (c % 256) : b + (c % 256))).ToArray())
                .Replace("=", String.Empty);
        }
        public static string ES8(string s)
        {
            int c = 1;
            // Undoes the URL-safe substitutions and restores the padding removed by SE8, then
            // applies the opposite offsets in the same order.
            if (s.Contains("-")) s = s.Replace("-", "+");
            if (s.Contains("_")) s = s.Replace("_", "/");
            if (s.Length % 4 > 0) s += string.Concat(Enumerable.Repeat("=", 4 - s.Length % 4));
            return Encoding.UTF8.GetString(
                    Convert.FromBase64String(s).Select(b => (byte)((c++ % 2 == 0) ? b + (c % 256) : b - (c % 256))).ToArray());
        }
        public static string ES16(string s)
        {
            int c = 1;
            if (s.Contains("-")) s = s.Replace("-", "+");
            if (s.Contains("_")) s = s.Replace("_", "/");
            if (s.Length % 4 > 0) s += string.Concat(Enumerable.Repeat("=", 4 - s.Length % 4));
            // Subtracts where SE16 added and adds where it subtracted, using the same counter
            // sequence, before reading the bytes as UTF-16.
            byte[] b = Convert.FromBase64String(s).Select(a => (byte)((c++ % 2 == 0) ? a + (c % 256) : a - (c % 256))).ToArray();
            return Encoding.Unicode.GetString(b);
        }
        public static string En(string s, bool httpFriendly, string key = "")
        {
            if (String.IsNullOrEmpty(s)) return String.Empty;
            byte[] bs = Encoding.Unicode.GetBytes(s);
            // Offsets are applied before the block permutation; De must undo them in the opposite
            // order, which it does.
            Trans(bs, false, key);
            Swap(bs, false, key);
            if (httpFriendly)
                return Convert.ToBase64String(bs).Replace("=", string.Empty).Replace("+", "-").Replace("/", "_");
            else return Convert.ToBase64String(bs).Replace("=", string.Empty);
        }
        public static string De(string s, string key = "")
        {
            if (String.IsNullOrEmpty(s)) return String.Empty;
            if (s.Contains("-")) s = s.Replace("-", "+");
            if (s.Contains("_")) s = s.Replace("_", "/");
            // Pads the length back up to a multiple of four, because En strips the '=' padding.
            if (s.Length % 4 > 0) s += string.Concat(Enumerable.Repeat("=", 4 - s.Length % 4));
            byte[] bs = Convert.FromBase64String(s);
            Swap(bs, true, key);
            Trans(bs, true, key);
            return Encoding.Unicode.GetString(bs);
        }
        /// <summary>
        /// Maps a PN digit to a four-way permutation; digits 9 and above, which PN can produce from
        /// its first digit, fall to the identity.
        /// </summary>
        public static int[] JMBL(int indx)
        {
            switch (indx)
            {
                case 0: return new[] { 1, 0, 3, 2 };
                case 1: return new[] { 1, 2, 3, 0 };
                case 2: return new[] { 1, 3, 0, 2 };
                case 3: return new[] { 2, 0, 3, 1 };
                case 4: return new[] { 2, 3, 0, 1 };
                case 5: return new[] { 2, 3, 1, 0 };
                case 6: return new[] { 3, 0, 1, 2 };
                case 7: return new[] { 3, 2, 0, 1 };
                case 8: return new[] { 3, 2, 1, 0 };
                default: return new[] { 0, 1, 2, 3 };
            }
        }
        /// <summary>
        /// Each entry is the inverse of the JMBL entry with the same index; for 1, JMBL {1,2,3,0}
        /// is undone by {3,0,1,2}.
        /// </summary>
        public static int[] UNJMBL(int indx)
        {
            switch (indx)
            {
                case 0: return new[] { 1, 0, 3, 2 };
                case 1: return new[] { 3, 0, 1, 2 };
                case 2: return new[] { 2, 0, 3, 1 };
                case 3: return new[] { 1, 3, 0, 2 };
                case 4: return new[] { 2, 3, 0, 1 };
                case 5: return new[] { 3, 2, 0, 1 };
                case 6: return new[] { 1, 2, 3, 0 };
                case 7: return new[] { 2, 3, 1, 0 };
                case 8: return new[] { 3, 2, 1, 0 };
                default: return new[] { 0, 1, 2, 3 };
            }
        }
        /// <summary>
        /// Treats the 4 × len bytes from offset as four blocks of len bytes and writes block
        /// indices[k] into slot k; the caller must keep offset + 4 × len within the array.
        /// </summary>
        public static void Swap(byte[] bytes, int offset, int len, int[] indices)
        {
            if (len == 1)
            {
                // The single-byte case copies the four values first so that no slot is overwritten
                // before it is read.
                List<byte> ind = new List<byte>() { bytes[offset], bytes[offset + 1], bytes[offset + 2], bytes[offset + 3] };
                bytes[offset] = ind[indices[0]];
                bytes[offset + 1] = ind[indices[1]];
                bytes[offset + 2] = ind[indices[2]];
                bytes[offset + 3] = ind[indices[3]];
                return;
            }
            byte[] b1 = new byte[len];
            byte[] b2 = new byte[len];
            byte[] b3 = new byte[len];
            byte[] b4 = new byte[len];
            Array.Copy(bytes, offset, b1, 0, len);
            Array.Copy(bytes, offset + len, b2, 0, len);
            Array.Copy(bytes, offset + 2 * len, b3, 0, len);
            Array.Copy(bytes, offset + 3 * len, b4, 0, len);
            List<byte[]> ind1 = new List<byte[]>() { b1, b2, b3, b4 };
            Array.Copy(ind1[indices[0]], 0, bytes, offset, len);
            Array.Copy(ind1[indices[1]], 0, bytes, offset + len, len);
            Array.Copy(ind1[indices[2]], 0, bytes, offset + 2 * len, len);
            Array.Copy(ind1[indices[3]], 0, bytes, offset + 3 * len, len);
        }
        /// <summary>
        /// Adds, or with undo subtracts, the key digits cyclically; the byte cast wraps the result,
        /// so a negative remainder such as -3 becomes 253.
        /// </summary>
        public static void Trans(byte[] bytes, bool undo, string key = "")
        {
            int[] transA = PN(key);
            int len = transA.Length;
            if (undo)
            {
                for (int i = 0; i < bytes.Length; i++)
                    bytes[i] = (byte)((bytes[i] - transA[i % len]) % 256);
            }
            else
            {
                for (int i = 0; i < bytes.Length; i++)
                    bytes[i] = (byte)((bytes[i] + transA[i % len]) % 256);
            }
        }
        public static void Swap(byte[] bytes, bool undo, string key = "")
        {
            // Block sizes start at a quarter of the length and divide by four down to 1; for 40
            // bytes the passes use 10, 2 and 1, and fewer than 4 bytes are left unchanged.
            int len = bytes.Length / 4;
            List<int> lengths = new List<int>();
            if (len > 0) lengths.Add(len);
            while (len > 1)
            {
                len = len / 4;
                lengths.Add(Math.Max(1, len));
            }
            // Undo runs the passes from smallest block to largest, using the inverse permutations.
            if (undo) lengths.Reverse();
            List<int[]> jmbls = PN(key).Select(i => undo ? UNJMBL(i) : JMBL(i)).ToList();
            foreach (int length in lengths)
            {
                // Each pass handles only whole groups of 4 × length bytes, so trailing bytes (the
                // last 2 of 42, for blocks of 10) stay out of that pass; the permutation for group
                // i is chosen by i modulo the key digit count.
                for (int i = 0; i < bytes.Length / (4 * length); i++)
                {
                    Swap(bytes, i * length * 4, length, jmbls[i % jmbls.Count]);
                }
            }
        }
        public static async Task<bool> CheckForInternetConnectionHttpAsync(string site)
        {
            // A fresh client is created for each call so that the 15-second timeout does not touch
            // the shared App.WebClient.
            using var client = new HttpClient();
            try
            {
                client.Timeout = TimeSpan.FromSeconds(15);

                // ResponseHeadersRead = stop reading after headers, don't download the body.
                var response = await client.GetAsync(site, HttpCompletionOption.ResponseHeadersRead);
                return response.IsSuccessStatusCode;
            }
            catch (HttpRequestException)
            {
                // DNS failure, connection refused, TLS error — no internet / host down
                return false;
            }
            catch (TaskCanceledException)
            {
                // Timeout
                return false;
            }
            catch (Exception)
            {
                // Any other failure also reads as no connection, so callers only ever see true or
                // false.
                return false;
            }
        }
        public static string Guid2Name(string guid)
        {
            // Decodes strings made by Name2Guid: after hyphens are removed, exactly 32 characters
            // are required, else the result is empty.
            if (string.IsNullOrEmpty(guid)) return string.Empty;
            guid = guid.Replace("-", string.Empty);
            if (guid.Length != 32) return string.Empty;
            int v = LowerAlphNum_CharToNum(guid[0]);
            int ff = LowerAlphNum_CharToNum(guid[1]);
            // Name2Guid stores r × 29 + length in the first two base-36 digits, and the length is
            // at most 25, so taking the value modulo 29 recovers the length.
            int ss = (v * 36 + ff) % 29;
            List<int> yes = new List<int>();
            // Splits the length into up to five near-equal parts, larger first; 7 gives 2, 2, 1,
            // 1, 1, and a length of 0 gives no parts and an empty name.
            while (ss - yes.Sum() > 0)
            {
                int rm = ss - yes.Sum();
                int m = 5 - yes.Count;
                if (rm % m == 0) yes.Add(rm / m);
                else yes.Add(rm / m + 1);
            }
            List<char> chars = new List<char>();
            List<uint> maxs = new List<uint>() { }; uint um = 1;
            for (int i = 0; i < 6; i++) { um *= 36; maxs.Add(um); }
            for (int i = 0; i < yes.Count; i++)
            {
                uint c = 1;
                for (int k = 0; k < yes[i]; k++) c *= 64;
                List<uint> ip = Enumerable.Range(2 + i * 6, 6).Select(k => Convert.ToUInt32(LowerAlphNum_CharToNum(guid[k]))).ToList();
                // Reads the six base-36 digits at 2 + 6i, most significant first; the sixth digit
                // keeps weight 1.
                for (int k = 0; k < 5; k++) ip[k] = ip[k] * maxs[4 - k];
                // Taking the value modulo 64^n removes the random multiple that Name2Guid added,
                // leaving n packed six-bit characters.
                uint r = Convert.ToUInt32(ip.Sum(k => k)) % c;
                c = 1;
                for (int k = 0; k < yes[i] - 1; k++) c *= 64;
                // Emits the packed characters most significant first, one base-64 digit per step.
                while (c > 1)
                {
                    uint d = r / c;
                    chars.Add(AlphaNum_NumToChar(Convert.ToInt32(d)));
                    r = r % c;
                    c = c / 64;
                }
                chars.Add(AlphaNum_NumToChar(Convert.ToInt32(r)));
            }
            return new string(chars.ToArray());
        }
        public static string GuidToRealGuid(string toolkitGuid)
        {
            if (toolkitGuid == null) return string.Empty;
            string[] parts = toolkitGuid.Split('-');
            // Each part must have the 8-4-4-4-12 lengths, and each character becomes the uppercase
            // hex digit of its code modulo 16, so 'a' (97) becomes "1".
            if (parts.Length == 5 && parts[0].Length == 8 && parts[1].Length == 4 && parts[2].Length == 4 && parts[3].Length == 4 && parts[4].Length == 12)
                return string.Join("-", parts.Select(part => new string(part.Select(c => ((c % 16).ToString("X"))[0]).ToArray())));
            else return string.Empty;
        }
        public static string Name2Guid(string name)
        {
            if (name == null) name = string.Empty;
            // Names are cut to 25 characters, five parts of at most five six-bit characters, so
            // 64^5 fits in a uint.
            if (name.Length > 25) name = name.Substring(0, 25);
            List<int> ints = new List<int>();
            while (name.Length - ints.Sum() > 0)
            {
                int rm = name.Length - ints.Sum();
                int m = 5 - ints.Count;
                if (rm % m == 0) ints.Add(rm / m);
                else ints.Add(rm / m + 1);
            }
            while (ints.Count < 5) ints.Add(0);
            List<char> chars = Enumerable.Repeat('-', 32).ToList();
            Random r = new Random();
            // r.Next(44) × 29 + length stays at most 43 × 29 + 25 = 1272, below 36², so it fits in
            // the two leading base-36 digits.
            int fs = r.Next(44) * 29 + name.Length;
            int f = fs / 36; int s = (fs - f * 36);
            chars[0] = LowerAlphNum_Num2Char(f); chars[1] = LowerAlphNum_Num2Char(s);
            List<uint> maxs = new List<uint>() { }; uint um = 1;
            for (int i = 0; i < 6; i++) { um *= 36; maxs.Add(um); }
            for (int i = 0; i < 5; i++)//only 5 loops
            {
                if (ints[i] > 0)
                {
                    uint c = 1;
                    for (int k = 0; k < ints[i]; k++) c *= 64;
                    // um is now 36^6, so ir × 64^n plus the packed value stays below 36^6 and can
                    // be written as six base-36 digits.
                    int ir = r.Next(Convert.ToInt32(um / c));
                    List<int> ip = Enumerable.Range(i == 0 ? 0 : Enumerable.Range(0, i).Select(k => ints[k]).Sum(), ints[i]).Select(k => AlphaNum_CharToNum(name[k])).ToList();
                    // The inner loop multiplies character k by 64 once for each character after
                    // it, packing the segment as a base-64 number, most significant first.
                    for (int k = 0; k < ip.Count - 1; k++) for (int l = 0; l < ip.Count - k - 1; l++) ip[k] = ip[k] * 64;
                    uint rs = Convert.ToUInt32(ip.Sum() + ir * c);
                    for (int k = 0; k < 5; k++)
                    {
                        uint d = rs / maxs[4 - k];
                        rs = rs % maxs[4 - k];
                        chars[2 + i * 6 + k] = LowerAlphNum_Num2Char(Convert.ToInt32(d));
                    }
                    chars[2 + i * 6 + 5] = LowerAlphNum_Num2Char(Convert.ToInt32(rs));
                }
                else  //if zero then no reason to attempt to hide it
                {
                    // Empty segments are filled with random digits, which Guid2Name ignores
                    // because it reads only as many segments as the length needs.
                    for (int k = 0; k < 6; k++) chars[2 + i * 6 + k] = LowerAlphNum_Num2Char(r.Next(36));
                }
            }
            // Inserting hyphens into the 32 characters gives the 8-4-4-4-12 layout that Guid2Name
            // and GuidToRealGuid expect.
            chars.Insert(8, '-'); chars.Insert(13, '-'); chars.Insert(18, '-'); chars.Insert(23, '-');
            return new string(chars.ToArray());
        }
        public static char AlphaNum_NumToChar(int num)
        {
            // Digits 0–25 are 'a'–'z', 26–51 'A'–'Z', 52–61 '0'–'9', 62 space and 63 apostrophe;
            // any other value becomes a space.
            if (num == 63) return '\''; //apostrophe
            if (num >= 62 || num < 0) return ' '; //space
            if (num < 26) return (char)(num + 97); //lower
            if (num < 52) return (char)(num + 39); //upper
            else return (char)(num - 4); // "0" to "9"
        }
        public static int AlphaNum_CharToNum(char c)
        {
            // Inverse of AlphaNum_NumToChar; characters outside its 64 symbols become 0, so
            // Name2Guid turns them into 'a'.
            if (c == ' ') return 62;
            if (c == '\'') return 63;
            if (c < 48) return 0;
            if (c > 122) return 0;
            if (c < 58) return c + 4;
            if (c < 65) return 0;
            if (c < 91) return c - 39;
            if (c < 97) return 0;
            return c - 97;
        }
        public static char LowerAlphNum_Num2Char(int no)
        {
            // Digits 0–25 are 'a'–'z' and 26–35 '0'–'9'; values outside that range are clamped to
            // 'a' or '9'.
            if (no <= 0) return 'a';
            if (no >= 36) return '9';
            if (no >= 26) return (char)(no + 22);
            return (char)(no + 97);
        }
        public static int LowerAlphNum_CharToNum(char c)
        {
            // Anything above 'z' reads as 35, and anything below '0' or between '9' and 'a',
            // uppercase letters included, reads as 0.
            if (c > 'z') return 35; if (c < '0') return 0;
            if (c > '9') { if (c < 'a') return 0; return c - 97; }
            return c - 22;
        }
        public static int GetRepeatableHashCode(string s)
        {
            // FNV-1a over UTF-16 code units, so equal strings give the same value on every run;
            // the multiplication wraps in an unchecked context.
            int hash = unchecked((int)2166136261);
            foreach (char c in s)
            {
                hash = hash ^ c;
                hash = hash * 16777619;
            }
            return hash;
        }
        public static List<double> LeastSquares(List<double> xes, List<double> ys)
        {
            // Returns the slope and then the intercept of y = a·x + b, or an empty list when the
            // input cannot be fitted.
            if (xes == null || ys == null || xes.Count != ys.Count || xes.Count == 0)
                return new List<double>();

            int n = xes.Count;
            double sumX = 0, sumY = 0, sumXY = 0, sumXX = 0;

            for (int i = 0; i < xes.Count; i++)
            {
                // Pairs with NaN or infinity are left out of the sums and out of n.
                if (double.IsFinite(xes[i]) && double.IsFinite(ys[i]))
                {
                    sumX += xes[i];
                    sumY += ys[i];
                    sumXY += xes[i] * ys[i];
                    sumXX += xes[i] * xes[i];
                }
                else n--;
            }

            double denominator = n * sumXX - sumX * sumX;
            // A zero denominator comes from all x values being equal, a single usable point or
            // none at all; for x {0,1,2} and y {1,3,5} it is 3·5 − 9 = 6, giving a = 2 and b = 1.
            if (denominator == 0) return new List<double>();

            double a = (n * sumXY - sumX * sumY) / denominator;
            double b = (sumY - a * sumX) / n;

            return new List<double> { a, b };
        }
    }
}
