/*
 * Exercises UpdateSignature against signed manifest fixtures, an RFC 8032 Ed25519 vector and
 * hand-built forgeries. Decide reports a status string, such as ok, current, downgrade,
 * unconfigured, missing_signature or bad_signature, from the manifest, its signature, the
 * installed version and a base64 public key. VerifySignature and VersionIsNewer are also checked
 * directly.
 */
using System;
using System.IO;
using System.Numerics;
using System.Text;
using Xunit;

namespace JalroLix
{
    public class UpdateSignatureTests
    {
        // Public half of the throw-away key that signed the manifests in tests/data.
        private const string TestKey = "WhybY+WdFnyIum6dsdns4LQnjrXAJan6pmJa1mPdorw=";

        // RFC 8032 section 7.1, TEST 2.
        private static readonly byte[] RfcKey = Convert.FromHexString("3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c");
        private static readonly byte[] RfcMessage = { 0x72 };
        private static readonly byte[] RfcSignature = Convert.FromHexString("92a009a9f0d4cab8720e820b5f642540a2b27b5416503f8fb3762223ebdb69da085ac1e43e15996e458f3613d0f11d8c387b2eaeb4302aeeb00d291612bb0c00");

        private static byte[] Data(string name)
        {
            // The fixtures are read from a data folder beside the test assembly, so they must be
            // copied into the build output.
            return File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", name));
        }

        [Fact]
        public void DecideComparesSignedVersionWithInstalled()
        {
            byte[] manifest = Data("manifest.json");
            byte[] signature = Data("manifest.sig");
            // A newer installed version yields downgrade and an equal one yields current, so these
            // results place the signed version at 2.1, where 2.1 and 2.1.0 compare equal.
            Assert.Equal("ok", UpdateSignature.Decide(manifest, signature, "2.0.9", TestKey));
            Assert.Equal("current", UpdateSignature.Decide(manifest, signature, "2.1.0", TestKey));
            Assert.Equal("current", UpdateSignature.Decide(manifest, signature, "2.1", TestKey));
            Assert.Equal("downgrade", UpdateSignature.Decide(manifest, signature, "3.0", TestKey));
        }

        [Fact]
        public void DecideRefusesWhatItCannotTrust()
        {
            byte[] manifest = Data("manifest.json");
            byte[] signature = Data("manifest.sig");

            // No release key yet: only a manifest that claims an update is reported.
            Assert.Equal("unconfigured", UpdateSignature.Decide(manifest, signature, "2.0.9", UpdateSignature.PlaceholderPublicKeyB64));
            Assert.Equal("current", UpdateSignature.Decide(manifest, signature, "2.1.0", UpdateSignature.PlaceholderPublicKeyB64));

            Assert.Equal("missing_signature", UpdateSignature.Decide(manifest, null, "2.0.9", TestKey));
            // Whitespace around a signature is ignored, so a signature of only whitespace counts
            // as absent rather than malformed.
            Assert.Equal("missing_signature", UpdateSignature.Decide(manifest, Encoding.ASCII.GetBytes(" \r\n"), "2.0.9", TestKey));

            byte[] changed = (byte[])manifest.Clone();
            // Flipping a single byte is enough to break the signature. The manifest must contain
            // "setup", or IndexOf returns -1 and the index throws.
            changed[Encoding.ASCII.GetString(changed).IndexOf("setup", StringComparison.Ordinal)] = (byte)'S';
            Assert.Equal("bad_signature", UpdateSignature.Decide(changed, signature, "2.0.9", TestKey));
            // The manifest was signed with the test key, so it fails under the configured release
            // key.
            Assert.Equal("bad_signature", UpdateSignature.Decide(manifest, signature, "2.0.9", UpdateSignature.PublicKeyB64));
            // Text that is present but not a valid signature is reported as bad, not missing.
            Assert.Equal("bad_signature", UpdateSignature.Decide(manifest, Encoding.ASCII.GetBytes("not a signature\n"), "2.0.9", TestKey));

            // The same signature as the raw 64 bytes a signing command writes without base64.
            byte[] raw = Convert.FromBase64String(Encoding.ASCII.GetString(signature).Trim());
            // Decide accepts either the base64 text form or the raw 64 bytes.
            Assert.Equal("ok", UpdateSignature.Decide(manifest, raw, "2.0.9", TestKey));

            // Correctly signed, but the installer would come over plain http.
            Assert.Equal("bad_signature", UpdateSignature.Decide(Data("manifest-http.json"), Data("manifest-http.sig"), "2.0.9", TestKey));
        }

        [Fact]
        public void VerifySignatureChecksRfc8032Vector()
        {
            Assert.True(UpdateSignature.VerifySignature(RfcMessage, RfcSignature, RfcKey));
        }

        [Fact]
        public void VerifySignatureRejectsAlteredInputs()
        {
            // Changing the message from 0x72 to 0x73 must make the otherwise valid RFC signature
            // fail.
            Assert.False(UpdateSignature.VerifySignature(new byte[] { 0x73 }, RfcSignature, RfcKey));

            // S + L passes the group equation, so only the canonical-S rule refuses it.
            BigInteger l = (BigInteger.One << 252) + BigInteger.Parse("27742317777372353535851937790883648493");
            byte[] s = new byte[32];
            Buffer.BlockCopy(RfcSignature, 32, s, 0, 32);
            // S is below L, which is just above 2^252, so S + L lies between 2^252 and 2^253. The
            // unsigned little-endian form is therefore exactly 32 bytes and replaces the whole S
            // half.
            byte[] sPlusL = (new BigInteger(s, true) + l).ToByteArray(true);
            byte[] malleated = (byte[])RfcSignature.Clone();
            Buffer.BlockCopy(sPlusL, 0, malleated, 32, sPlusL.Length);
            Assert.False(UpdateSignature.VerifySignature(RfcMessage, malleated, RfcKey));

            // Under the identity point, a small-order key, R = B with S = 1 meets sB == R + kA for
            // any message, so only the small-order rule refuses it.
            byte[] smallOrder = new byte[32];
            smallOrder[0] = 1;
            byte[] forged = new byte[64];
            Buffer.BlockCopy(Convert.FromHexString("5866666666666666666666666666666666666666666666666666666666666666"), 0, forged, 0, 32);
            // This sets S = 1 in little-endian form.
            forged[32] = 1;
            Assert.False(UpdateSignature.VerifySignature(RfcMessage, forged, smallOrder));
        }

        [Fact]
        public void VersionIsNewerComparesNumericParts()
        {
            Assert.True(UpdateSignature.VersionIsNewer("2.10", "2.9"));
            // Trailing zero parts do not count, so 1.2 and 1.2.0 are equal in both directions.
            Assert.False(UpdateSignature.VersionIsNewer("1.2", "1.2.0"));
            Assert.False(UpdateSignature.VersionIsNewer("1.2.0", "1.2"));
            // Only the numeric parts are compared: 3 beats 2, and the -beta suffix adds no weight.
            Assert.True(UpdateSignature.VersionIsNewer("2.10.3-beta", "2.10.2"));
            // A pre-release tag does not rank a version above its plain release.
            Assert.False(UpdateSignature.VersionIsNewer("2.10.3-beta", "2.10.3"));
            // A version with no numeric parts is not newer than an empty one.
            Assert.False(UpdateSignature.VersionIsNewer("beta", ""));
        }

        [Fact]
        public void SelfTestPasses()
        {
            Assert.True(UpdateSignature.SelfTest());
        }
    }
}
