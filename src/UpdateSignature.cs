using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Numerics;
using System.Security.Cryptography;

namespace JalroLix
{
    // Ed25519 verification for the auto-update manifest.
    //
    // The manifest holds the URL of a program that will get run on the
    // machine, so the signature is what stands between a compromised connection
    // and code execution. Trusting the connection is not enough, because a
    // certificate that can be impersonated would slip past it. Every .NET
    // framework this client runs on can hash with SHA-256 but none of them can
    // check an Ed25519 signature, so this file does the arithmetic in the
    // client.
    internal static class UpdateSignature
    {
        // While the key is this placeholder, no update is installed.
        internal const string PlaceholderPublicKeyB64 = "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=";
        // The public half of the release key.
        internal const string PublicKeyB64 = "gBp7fJwNICspd0qMSSWbZYRR2uCrYwTIvqloOkXbLZk=";

        // What the updater may say about a manifest. The sentence behind each
        // result is what ends up on screen, so it has to mean something even
        // to someone who has never heard of signatures.
        internal const string UserUnsigned =
            "This update is not signed by Contoso Services, so it will not be installed.";
        internal const string UserDowngrade =
            "This update is older than the version already installed, so it will not be installed.";
        internal const string UserUnconfigured =
            "This build has no update key yet, so this update will not be installed.";

        private static readonly BigInteger P = (BigInteger.One << 255) - 19;
        private static readonly BigInteger L =
            (BigInteger.One << 252) + BigInteger.Parse("27742317777372353535851937790883648493");
        private static readonly BigInteger Bx;
        private static readonly BigInteger By;
        private static readonly BigInteger D;

        static UpdateSignature()
        {
            // Static field initializers run before this body, so P is already set when ModInv and
            // ModP use it. D is -121665/121666 reduced into [0, P).
            D = ModP(-121665 * ModInv(121666));
            Bx = BigInteger.Parse("15112221349535400772501151409588531511454012693041857206046113283949847762202");
            By = BigInteger.Parse("46316835694926478169428394003475163141307993866256225615783033603165251855960");
        }

        // Say what may be done with the manifest.
        //
        // "bad_signature" covers the wrong bits, an unreadable key, not
        // enough bytes and a signed manifest that lacks the required fields.
        internal static string Decide(byte[] manifest, byte[] signature, string installed, string publicKeyB64)
        {
            byte[] body = manifest ?? new byte[0];
            if (IsPlaceholder(publicKeyB64))
            {
                // Every refusal first checks whether the manifest even claims a newer version,
                // read from the bytes before they are verified. A manifest that does not claim one
                // is reported as "current", so no error reaches the user for it.
                if (!ClaimsNewer(body, installed))
                {
                    return "current";
                }
                return "unconfigured";
            }

            // Null means no signature was supplied at all; text that is present but will not
            // decode comes back as a one-byte array, which fails the length test below and is
            // reported as "bad_signature" rather than "missing_signature".
            byte[] sig = DecodeSignature(signature);
            if (sig == null)
            {
                if (!ClaimsNewer(body, installed))
                {
                    return "current";
                }
                return "missing_signature";
            }
            if (sig.Length != 64 || !Verify(body, sig, publicKeyB64))
            {
                if (!ClaimsNewer(body, installed))
                {
                    return "current";
                }
                return "bad_signature";
            }

            string text;
            try
            {
                text = Encoding.UTF8.GetString(body);
            }
            catch
            {
                return ClaimsNewer(body, installed) ? "bad_signature" : "current";
            }

            string version = JsonString(text, "version").Trim();
            string download = JsonString(text, "installer_url").Trim();
            // IsSha256 accepts only lowercase hex, so lowering here lets an uppercase digest
            // through.
            string digest = JsonString(text, "sha256").Trim().ToLowerInvariant();
            if (version.Length == 0 || !download.StartsWith("https://") || !IsSha256(digest))
            {
                if (!ClaimsNewer(body, installed))
                {
                    return "current";
                }
                return "bad_signature";
            }

            // Missing trailing parts count as zero, so "1.2" against "1.2.0" is "current", not a
            // downgrade.
            if (!VersionIsNewer(version, installed ?? ""))
            {
                if (VersionIsNewer(installed ?? "", version))
                {
                    return "downgrade";
                }
                return "current";
            }
            return "ok";
        }

        // Verify one detached Ed25519 signature outside the updater path.
        internal static bool VerifySignature(byte[] message, byte[] signature, byte[] publicKey)
        {
            // This path takes raw key bytes and skips the placeholder and manifest checks that
            // Decide applies.
            return VerifyRaw(message, signature, publicKey);
        }

        private static bool IsPlaceholder(string publicKeyB64)
        {
            // Surrounding whitespace is ignored, so a key pasted with a line ending still counts
            // as the placeholder.
            string key = (publicKeyB64 ?? "").Trim();
            return key == PlaceholderPublicKeyB64;
        }

        private static bool ClaimsNewer(byte[] manifest, string installed)
        {
            string text;
            try { text = Encoding.UTF8.GetString(manifest ?? new byte[0]); }
            catch { return false; }
            return VersionIsNewer(JsonString(text, "version").Trim(), installed ?? "");
        }

        internal static bool VersionIsNewer(string remote, string local)
        {
            int[] r = VersionParts(remote);
            int[] l = VersionParts(local);
            if (r.Length == 0)
            {
                // A remote version with no numeric part is never newer, so a manifest without a
                // readable version counts as not claiming an update.
                return false;
            }
            int n = r.Length > l.Length ? r.Length : l.Length;
            for (int i = 0; i < n; i++)
            {
                int a = i < r.Length ? r[i] : 0;
                int b = i < l.Length ? l[i] : 0;
                if (a != b)
                {
                    // Parts compare as numbers, so 2.10 is newer than 2.9.
                    return a > b;
                }
            }
            return false;
        }

        // A signature over the empty message under a test key. It exercises
        // the whole verifier, so a runtime that cannot do the arithmetic is
        // caught here.
        internal static bool SelfTest()
        {
            byte[] key = Hex("d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a");
            byte[] sig = Hex("e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b");
            return VerifyRaw(new byte[0], sig, key);
        }

        private static bool Verify(byte[] message, byte[] signature, string publicKeyB64)
        {
            byte[] key;
            try { key = Convert.FromBase64String((publicKeyB64 ?? "").Trim()); }
            catch { return false; }
            return VerifyRaw(message, signature, key);
        }

        private static bool VerifyRaw(byte[] message, byte[] signature, byte[] publicKey)
        {
            try
            {
                if (signature == null || signature.Length != 64 ||
                    publicKey == null || publicKey.Length != 32)
                {
                    return false;
                }
                byte[] rRaw = new byte[32];
                byte[] sRaw = new byte[32];
                Buffer.BlockCopy(signature, 0, rRaw, 0, 32);
                Buffer.BlockCopy(signature, 32, sRaw, 0, 32);

                Pt r = DecodePoint(rRaw);
                Pt a = DecodePoint(publicKey);
                if (r == null || a == null)
                {
                    return false;
                }
                // A key or nonce made entirely of points with small prime
                // order can make a forgery check out against more than one
                // message.
                if (IsSmallOrder(r) || IsSmallOrder(a))
                {
                    return false;
                }
                BigInteger s = FromLittleEndian(sRaw);
                // RFC 8032 requires a canonical S.
                if (s < 0 || s >= L)
                {
                    return false;
                }

                // The hash covers the R and A bytes exactly as received, in the order R, A,
                // message. Re-encoding the decoded points here would change k.
                BigInteger k = HashModL(rRaw, publicKey, message ?? new byte[0]);

                // sB == R + kA.
                Pt lhs = Mul(s, new Pt(Bx, By));
                Pt rhs = Add(r, Mul(k, a));
                // Add always returns coordinates reduced into [0, P), so comparing affine values
                // is exact.
                return lhs.X.Equals(rhs.X) && lhs.Y.Equals(rhs.Y);
            }
            catch
            {
                // Any text that will not parse is simply not signed.
                return false;
            }
        }

        // The signature may be the raw 64 bytes or, as most signing commands
        // print it, base64 with a line ending.
        private static byte[] DecodeSignature(byte[] raw)
        {
            if (raw == null || raw.Length == 0)
            {
                return null;
            }
            // Nothing but whitespace means the file is missing or empty.
            bool allSpace = true;
            for (int i = 0; i < raw.Length; i++)
            {
                byte c = raw[i];
                if (c != 0x20 && c != 0x0A && c != 0x0D && c != 0x09)
                {
                    allSpace = false;
                    break;
                }
            }
            if (allSpace)
            {
                return null;
            }
            // Base64 of 64 bytes is 88 characters, so a 64-byte input can only be the raw form.
            if (raw.Length == 64)
            {
                return raw;
            }
            try
            {
                // Non-ASCII bytes become '?', which base64 rejects, giving the one-byte result.
                string text = Encoding.ASCII.GetString(raw).Trim();
                byte[] buffer = Convert.FromBase64String(text);
                if (buffer.Length != 64)
                {
                    // A one-byte array, not null, marks a signature that is present but malformed.
                    return new byte[1];
                }
                return buffer;
            }
            catch
            {
                return new byte[1];
            }
        }

        private static int[] VersionParts(string raw)
        {
            List<int> parts = new List<int>();
            string[] pieces = (raw ?? "").Split('.');
            for (int i = 0; i < pieces.Length; i++)
            {
                string part = pieces[i];
                int end = 0;
                // Only the leading digits of each piece count. "2.10.3-beta" gives [2, 10, 3] and
                // "1.x.5" gives [1]. An empty or overflowing piece ends the list.
                while (end < part.Length && char.IsDigit(part[end]))
                {
                    end++;
                }
                int value;
                if (end == 0 || !int.TryParse(part.Substring(0, end), out value))
                {
                    break;
                }
                parts.Add(value);
            }
            return parts.ToArray();
        }

        // The manifest fields this client acts on are read out with a
        // scanner rather than a serializer. The manifest is covered by the
        // signature, so this only has to find the one top-level key the
        // sender wrote rather than accept arbitrary JSON.
        private static string JsonString(string json, string key)
        {
            string quoted = "\"" + key + "\"";
            // Finds the first occurrence of the quoted key and returns the text between the next
            // two quotes after the colon. The result is not unescaped, and "" is returned when any
            // of these marks is missing.
            int pos = (json ?? "").IndexOf(quoted, StringComparison.Ordinal);
            if (pos < 0)
            {
                return "";
            }
            pos = json.IndexOf(':', pos);
            if (pos < 0)
            {
                return "";
            }
            pos = json.IndexOf('"', pos);
            if (pos < 0)
            {
                return "";
            }
            int end = json.IndexOf('"', pos + 1);
            if (end < 0)
            {
                return "";
            }
            return json.Substring(pos + 1, end - pos - 1);
        }

        private static bool IsSha256(string text)
        {
            if (text == null || text.Length != 64)
            {
                return false;
            }
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                bool digit = c >= '0' && c <= '9';
                bool hex = c >= 'a' && c <= 'f';
                if (!digit && !hex)
                {
                    return false;
                }
            }
            return true;
        }

        private static BigInteger ModP(BigInteger value)
        {
            // C# % keeps the sign of the dividend, so a negative input gives a negative remainder
            // that must be lifted into [0, P).
            BigInteger r = value % P;
            if (r < 0)
            {
                r += P;
            }
            return r;
        }

        private static BigInteger ModL(BigInteger value)
        {
            BigInteger r = value % L;
            if (r < 0)
            {
                r += L;
            }
            return r;
        }

        private static BigInteger ModInv(BigInteger value)
        {
            // Fermat inverse, value^(P-2) mod P, valid because P is prime. Zero has no inverse and
            // comes back as zero.
            return BigInteger.ModPow(ModP(value), P - 2, P);
        }

        private static bool IsSmallOrder(Pt point)
        {
            Pt p = point;
            for (int i = 0; i < 3; i++)
            {
                // Three doublings multiply by 8. A point of order dividing 8 lands on the identity
                // (0, 1).
                p = Add(p, p);
            }
            return p.X.Equals(BigInteger.Zero) && p.Y.Equals(BigInteger.One);
        }

        private static Pt Add(Pt p, Pt q)
        {
            BigInteger dx1x2y1y2 = ModP(D * p.X * q.X * p.Y * q.Y);
            // Twisted Edwards addition with a = -1. The same formula serves for doubling and for
            // adding the identity, which Mul relies on.
            BigInteger x = ModP((p.X * q.Y + p.Y * q.X) * ModInv(BigInteger.One + dx1x2y1y2));
            BigInteger y = ModP((p.Y * q.Y + p.X * q.X) * ModInv(BigInteger.One - dx1x2y1y2));
            return new Pt(x, y);
        }

        // Double-and-add over 256 bits. The time taken tracks the scalar,
        // which is not secret here.
        private static Pt Mul(BigInteger scalar, Pt point)
        {
            // Start from the identity (0, 1). 256 bits covers s and k, both below L, which is
            // under 2^253.
            Pt result = new Pt(BigInteger.Zero, BigInteger.One);
            for (int i = 255; i >= 0; i--)
            {
                result = Add(result, result);
                if (!((scalar >> i) & BigInteger.One).Equals(BigInteger.Zero))
                {
                    result = Add(result, point);
                }
            }
            return result;
        }

        private static Pt DecodePoint(byte[] raw)
        {
            if (raw == null || raw.Length != 32)
            {
                return null;
            }
            BigInteger bits = FromLittleEndian(raw);
            // Bit 255 carries the sign of x and is masked off to leave y.
            int sign = (bits >> 255).Equals(BigInteger.Zero) ? 0 : 1;
            BigInteger y = bits & ((BigInteger.One << 255) - 1);
            // A y at or above P is a second encoding of a smaller value and is refused.
            if (y < 0 || y >= P)
            {
                return null;
            }
            BigInteger y2 = ModP(y * y - 1);
            BigInteger dy2 = ModP(D * y * y + 1);
            BigInteger u = ModP(y2 * ModInv(dy2));
            // Candidate square root of u, since P ≡ 5 (mod 8). If its square is off, multiplying
            // by 2^((P-1)/4), a square root of -1, gives the other candidate.
            BigInteger x = BigInteger.ModPow(u, (P + 3) / 8, P);
            if (!ModP(x * x - u).Equals(BigInteger.Zero))
            {
                x = ModP(x * BigInteger.ModPow(2, (P - 1) / 4, P));
            }
            if (!ModP(x * x - u).Equals(BigInteger.Zero))
            {
                // The bytes are not the y of any point on the curve.
                return null;
            }
            // x = 0 has no negative form, so a set sign bit there is a non-canonical encoding.
            if (x.Equals(BigInteger.Zero) && sign == 1)
            {
                return null;
            }
            int parity = (x & BigInteger.One).Equals(BigInteger.Zero) ? 0 : 1;
            // The low bit of x must match the sign bit; P - x flips it because P is odd.
            if (parity != sign)
            {
                x = P - x;
            }
            return new Pt(x, y);
        }

        private static BigInteger HashModL(byte[] r, byte[] pub, byte[] message)
        {
            byte[] blob = new byte[r.Length + pub.Length + message.Length];
            Buffer.BlockCopy(r, 0, blob, 0, r.Length);
            Buffer.BlockCopy(pub, 0, blob, r.Length, pub.Length);
            Buffer.BlockCopy(message, 0, blob, r.Length + pub.Length, message.Length);

            byte[] digest;
            using (SHA512Managed sha = new SHA512Managed())
            {
                digest = sha.ComputeHash(blob);
            }
            return ModL(FromLittleEndian(digest));
        }

        // BigInteger reads its argument as a signed number in two's
        // complement, least significant byte first. The zero byte on the end
        // keeps a value whose top bit is set from reading back as negative.
        private static BigInteger FromLittleEndian(byte[] buf)
        {
            byte[] tmp = new byte[buf.Length + 1];
            Buffer.BlockCopy(buf, 0, tmp, 0, buf.Length);
            return new BigInteger(tmp);
        }

        private static byte[] Hex(string text)
        {
            // Expects an even number of hex digits; it is fed only the fixed strings in SelfTest.
            byte[] buf = new byte[text.Length / 2];
            for (int i = 0; i < buf.Length; i++)
            {
                buf[i] = Convert.ToByte(text.Substring(i * 2, 2), 16);
            }
            return buf;
        }

        private sealed class Pt
        {
            public BigInteger X;
            public BigInteger Y;
            public Pt(BigInteger x, BigInteger y) { X = x; Y = y; }
        }
    }
}
