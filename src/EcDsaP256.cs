/*
 * Checks an ECDSA signature with affine BigInteger arithmetic on P-256. VerifyDigest rejects
 * out-of-range inputs and a public point not on the curve. It then computes u1 = e·s⁻¹ and u2 =
 * r·s⁻¹ mod N and forms u1·G + u2·Q with Mul and Add. The signature is accepted when that point's
 * x mod N equals r.
 */
using System;
using System.Numerics;

namespace AEColorCalendarWebpart
{
	// ECDSA signature verification on the NIST P-256 curve (FIPS 186-4), used by VerifyKeyV2.
	public static class EcDsaP256
	{
		/// <summary>
		/// P is the field prime, N the group order, B the curve coefficient b and (Gx, Gy) the base
		/// point; the coefficient a is -3.
		/// </summary>
		static readonly BigInteger P = Hex("FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF");
		static readonly BigInteger B = Hex("5AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B");
		static readonly BigInteger N = Hex("FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551");
		static readonly BigInteger Gx = Hex("6B17D1F2E12C4247F8BCE6E563A440F277037D812DEB33A0F4A13945D898C296");
		static readonly BigInteger Gy = Hex("4FE342E2FE1A7F9B8EE7EB4A7C0F9E162BCE33576B315ECECBB6406837BF51F5");

		static BigInteger Hex(string h) { return BigInteger.Parse("0" + h, System.Globalization.NumberStyles.HexNumber); }

		// Big-endian unsigned bytes to a number.
		static BigInteger Num(byte[] b, int offset, int count) {
			// The extra zero top byte keeps the little-endian BigInteger positive: {0x01, 0x00}
			// becomes {0x00, 0x01, 0x00}, which is 256.
			byte[] le = new byte[count + 1];
			for (int i = 0; i < count; i++) { le[i] = b[offset + count - 1 - i]; }
			return new BigInteger(le);
		}

		/// <summary>
		/// C# % keeps the dividend's sign, so Mod(-3, 7) adds 7 to give 4.
		/// </summary>
		static BigInteger Mod(BigInteger a, BigInteger m) { a %= m; return a.Sign < 0 ? a + m : a; }

		/// <summary>
		/// Fermat inverse a^(m-2) mod m, which holds because P and N are prime.
		/// </summary>
		static BigInteger Inv(BigInteger a, BigInteger m) { return BigInteger.ModPow(Mod(a, m), m - 2, m); }

		// Affine point addition; null is the point at infinity.
		static BigInteger[] Add(BigInteger[] p1, BigInteger[] p2) {
			if (p1 == null) { return p2; }
			if (p2 == null) { return p1; }
			BigInteger l;
			if (p1[0] == p2[0]) {
				if (Mod(p1[1] + p2[1], P).IsZero) { return null; }
				// Doubling slope (3x² + a) / 2y with a = -3.
				l = Mod((3 * p1[0] * p1[0] - 3) * Inv(2 * p1[1], P), P);
			} else {
				l = Mod((p2[1] - p1[1]) * Inv(p2[0] - p1[0], P), P);
			}
			BigInteger x = Mod(l * l - p1[0] - p2[0], P);
			return new BigInteger[] { x, Mod(l * (p1[0] - x) - p1[1], P) };
		}

		static BigInteger[] Mul(BigInteger k, BigInteger[] pt) {
			BigInteger[] r = null;
			// Double-and-add from bit 256 down, which covers every scalar below 2^257.
			for (int i = 256; i >= 0; i--) {
				r = Add(r, r);
				if (!(k >> i).IsEven) { r = Add(r, pt); }
			}
			return r;
		}

		// sig = r||s (32 bytes each, big-endian); x, y = the public point. False on any out-of-range value.
		public static bool VerifyDigest(byte[] digest, byte[] sig, byte[] x, byte[] y) {
			if (digest == null || sig == null || x == null || y == null || sig.Length != 64 || x.Length != 32 || y.Length != 32) { return false; }
			BigInteger r = Num(sig, 0, 32), s = Num(sig, 32, 32), qx = Num(x, 0, 32), qy = Num(y, 0, 32);
			if (r.IsZero || s.IsZero || r >= N || s >= N || qx >= P || qy >= P) { return false; }
			if (Mod(qy * qy - (qx * qx * qx - 3 * qx + B), P) != 0) { return false; }
			// Only the leftmost 32 bytes of a longer digest are used.
			BigInteger e = Num(digest, 0, Math.Min(digest.Length, 32));
			BigInteger w = Inv(s, N);
			BigInteger[] pt = Add(Mul(Mod(e * w, N), new BigInteger[] { Gx, Gy }), Mul(Mod(r * w, N), new BigInteger[] { qx, qy }));
			return pt != null && Mod(pt[0], N) == r;
		}
	}
}
