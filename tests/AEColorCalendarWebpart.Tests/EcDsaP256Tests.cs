/*
 * Checks EcDsaP256.VerifyDigest against a fixed P-256 public key, a SHA-256 digest and a 64-byte
 * r‖s signature, then against a changed message, signature and key.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace AEColorCalendarWebpart.Tests
{
    public class EcDsaP256Tests
    {
        /// <summary>
        /// Turns two hex characters into each byte; an odd trailing character is dropped.
        /// </summary>
        static byte[] Hex(string h)
        {
            byte[] b = new byte[h.Length / 2];
            for (int i = 0; i < b.Length; i++) { b[i] = Convert.ToByte(h.Substring(2 * i, 2), 16); }
            return b;
        }

        // RFC 6979 A.2.5: P-256, SHA-256, message "sample".
        [Fact]
        public void VerifiesThePublishedVectorAndRefusesItAltered()
        {
            byte[] x = Hex("60FED4BA255A9D31C961EB74C6356D68C049B8923B61FA6CE669622E60F29FB6");
            byte[] y = Hex("7903FE1008B8BC99A41AE9E95628BC64F2F1B20C2D7E9F5177A3C294D4462299");
            byte[] sig = Hex("EFD48B2AACB6A8FD1140DD9CD45E81D69D2C877B56AAF991C34D0EA84EAF3716" + "F7CB1C942D657C41D436C7A1B6E29F65F3E900DBB9AFF4064DC4AB2F843ACDA8");
            byte[] digest = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("sample"));
            Assert.True(EcDsaP256.VerifyDigest(digest, sig, x, y));

            Assert.False(EcDsaP256.VerifyDigest(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("test")), sig, x, y));
            // Byte 40 lies in the s half of the signature.
            byte[] badSig = (byte[])sig.Clone(); badSig[40] ^= 1;
            Assert.False(EcDsaP256.VerifyDigest(digest, badSig, x, y));
            // Flipping a bit of y moves the point off the curve, so the key must be refused.
            byte[] offCurve = (byte[])y.Clone(); offCurve[31] ^= 1;
            Assert.False(EcDsaP256.VerifyDigest(digest, sig, x, offCurve));
            // A zero r and s lie outside the range ECDSA accepts.
            Assert.False(EcDsaP256.VerifyDigest(digest, new byte[64], x, y));
        }
    }
}
