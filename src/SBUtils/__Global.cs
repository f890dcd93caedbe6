/*
 * Translates between object identifier (OID) byte arrays and integer algorithm IDs, per family
 * (PBE, public key, signature, hash) and in one combined table, alongside byte-array, digest and
 * disposal helpers. Each ...ByOID method tests the input against SBConstants OIDs with
 * CompareContent in a fixed order and returns the ID of the first match, or 32767 when nothing
 * matches. Each GetOIDBy... switch maps IDs back to one OID constant, and unknown IDs end at
 * EmptyBuffer. The Is... tests sort IDs into families by the bits above their low byte. All
 * members are static and share no state.
 */
using System;

namespace SBUtils
{
	public partial class __Global
	{
		/// <summary>
		/// Compares the tails of two arrays from the given offsets: they match only when both tails
		/// have the same length and the same bytes. A null array counts as length 0, so two nulls
		/// with zero offsets compare equal. Example: Mem1 of 10 bytes at offset 2 and Mem2 of 8
		/// bytes at offset 0 both leave 8 bytes, so Mem1[2..9] is checked against Mem2[0..7]; with
		/// a 9-byte Mem2 the length test fails at once.
		/// </summary>
		public static bool CompareMem(byte[] Mem1, int Offset1, byte[] Mem2, int Offset2)
		{
			int i;
			bool result = false;
			// The length check runs first so the loop below can index Mem2 at the same relative
			// position without running past its end.
			if ((Mem1!=null?Mem1.Length:0) - Offset1 != (Mem2!=null?Mem2.Length:0) - Offset2)
				return result;
			// i walks Mem1 from Offset1 to its last byte; i - Offset1 + Offset2 is the matching
			// index in Mem2, and the first differing byte ends the comparison.
			for (i = Offset1; i <= (Mem1!=null?Mem1.Length:0) - 1; i++)
				if (Mem1[i] != Mem2[i - Offset1 + Offset2])
					return result;
			return true;
		}

		/// <summary>
		/// Compares exactly Size bytes from each offset and ignores whatever follows. Both arrays
		/// must hold at least Size bytes past their offsets, otherwise the result is false before
		/// any byte is read. With Size 0 the loop does not run and the result is true, even for
		/// null arrays.
		/// </summary>
		public static bool CompareMem(byte[] Mem1, int Offset1, byte[] Mem2, int Offset2, int Size)
		{
			int i;
			bool result = false;
			if ((Mem1!=null?Mem1.Length:0) - Offset1 < Size)
				return result;
			if ((Mem2!=null?Mem2.Length:0) - Offset2 < Size)
				return result;
			// Example: Offset1 4, Offset2 0 and Size 3 check Mem1[4..6] against Mem2[0..2].
			for (i = Offset1; i <= Offset1 + Size - 1; i++)
				if (Mem1[i] != Mem2[i - Offset1 + Offset2])
					return result;
			return true;
		}

		/// <summary>
		/// Digests are equal only when all four fields A to D match; evaluation stops at the first
		/// difference.
		/// </summary>
		public static bool CompareMD128(TMessageDigest128 M1, TMessageDigest128 M2)
		{
			bool result = (M1.A == M2.A) && (M1.B == M2.B) && (M1.C == M2.C) && (M1.D == M2.D);
			return result;
		}

		/// <summary>
		/// Same test as CompareMD128 with the fifth field E included.
		/// </summary>
		public static bool CompareMD160(TMessageDigest160 M1, TMessageDigest160 M2)
		{
			bool result = (M1.A == M2.A) && (M1.B == M2.B) && (M1.C == M2.C) && (M1.D == M2.D) && (M1.E == M2.E);
			return result;
		}

		/// <summary>
		/// Releases an object held in a caller's variable: the variable is cleared first, and the
		/// object is then disposed if it implements IDisposable. An object that does not implement
		/// it is only dropped from the variable.
		/// </summary>
		public static void FreeAndNil(ref object Obj)
		{
			if (Obj == null)
				return;
			var obj1 = Obj;
			// Because the caller's reference is cleared before Dispose, it is already null if
			// Dispose throws, so a repeated call will not dispose the same object twice.
			Obj = null;
			if (obj1 is IDisposable) (obj1 as IDisposable).Dispose();
			obj1 = null;
		}

		/// <summary>
		/// Maps a PBE OID to its ID by testing each known OID in turn. Every ID returned here has a
		/// case in GetOIDByPBEAlgorithm that gives back the same OID constant, so a found ID
		/// round-trips.
		/// </summary>
		public static int GetPBEAlgorithmByOID(byte[] OID)
		{
			if (CompareContent(OID, SBConstants.__Global.SB_OID_PBE_SHA1_3DES.Data))
				return 29187;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_PBE_SHA1_RC4_128.Data))
				return 29185;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_PBE_SHA1_RC4_40.Data))
				return 29186;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_PBE_SHA1_RC2_128.Data))
				return 29188;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_PBE_SHA1_RC2_40.Data))
				return 29189;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_PBE_MD2_DES.Data))
				return 29217;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_PBE_MD2_RC2.Data))
				return 29218;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_PBE_MD5_DES.Data))
				return 29219;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_PBE_MD5_RC2.Data))
				return 29220;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_PBE_SHA1_DES.Data))
				return 29221;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_PBE_SHA1_RC2.Data))
				return 29222;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_PBES2.Data))
				return 29250;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_PBKDF2.Data))
				return 29266;
			else return 32767;
		}

		public static byte[] GetOIDByPBEAlgorithm(int Algorithm)
		{
			// Unknown IDs, including the 32767 no-match value from GetPBEAlgorithmByOID, fall to
			// the default and yield EmptyBuffer.
			switch (Algorithm) {
				case 29187:
					return (byte[])SBConstants.__Global.SB_OID_PBE_SHA1_3DES;
				case 29185:
					return (byte[])SBConstants.__Global.SB_OID_PBE_SHA1_RC4_128;
				case 29186:
					return (byte[])SBConstants.__Global.SB_OID_PBE_SHA1_RC4_40;
				case 29188:
					return (byte[])SBConstants.__Global.SB_OID_PBE_SHA1_RC2_128;
				case 29189:
					return (byte[])SBConstants.__Global.SB_OID_PBE_SHA1_RC2_40;
				case 29217:
					return (byte[])SBConstants.__Global.SB_OID_PBE_MD2_DES;
				case 29218:
					return (byte[])SBConstants.__Global.SB_OID_PBE_MD2_RC2;
				case 29219:
					return (byte[])SBConstants.__Global.SB_OID_PBE_MD5_DES;
				case 29220:
					return (byte[])SBConstants.__Global.SB_OID_PBE_MD5_RC2;
				case 29221:
					return (byte[])SBConstants.__Global.SB_OID_PBE_SHA1_DES;
				case 29222:
					return (byte[])SBConstants.__Global.SB_OID_PBE_SHA1_RC2;
				case 29250:
					return (byte[])SBConstants.__Global.SB_OID_PBES2;
				case 29266:
					return (byte[])SBConstants.__Global.SB_OID_PBKDF2;
				default:
					return EmptyBuffer;
			}
		}

		/// <summary>
		/// Maps a public-key OID to an ID, or 32767 when none matches. Two pairs are aliases:
		/// either RSA OID gives 0 and either DSA OID gives 4, so reversing through
		/// GetOIDByPKAlgorithm yields SB_OID_RSAENCRYPTION or SB_OID_DSA even when the input was
		/// the alternate form.
		/// </summary>
		public static int GetPKAlgorithmByOID(byte[] OID)
		{
			if (CompareContent(OID, SBConstants.__Global.SB_OID_RSAENCRYPTION.Data) || 
				CompareContent(OID, SBConstants.__Global.SB_OID_EA_RSA.Data))
				return 0;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_DSA.Data) || 
				CompareContent(OID, SBConstants.__Global.SB_OID_DSA_ALT.Data))
				return 4;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_DH.Data))
				return 6;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_RSAPSS.Data))
				return SB_CERT_ALGORITHM_ID_RSAPSS;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_RSAOAEP.Data))
				return 12;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_EC_KEY.Data))
				return SB_CERT_ALGORITHM_EC;
			else return 32767;
		}

		public static byte[] GetOIDByPKAlgorithm(int Algorithm)
		{
			// The RSA, DSA and DH families each accept two IDs here, a small one (0, 4, 6) and one
			// that IsPublicKeyAlgorithm accepts (29697, 29698, 29703); both give the same OID.
			switch (Algorithm) {
				case 0:
				case 29697:
					return (byte[])SBConstants.__Global.SB_OID_RSAENCRYPTION;
				case 4:
				case 29698:
					return (byte[])SBConstants.__Global.SB_OID_DSA;
				case 6:
				case 29703:
					return (byte[])SBConstants.__Global.SB_OID_DH;
				case 11:
					return (byte[])SBConstants.__Global.SB_OID_RSAPSS;
				case 12:
					return (byte[])SBConstants.__Global.SB_OID_RSAOAEP;
				case 21:
					return (byte[])SBConstants.__Global.SB_OID_EC_KEY;
				default:
					return EmptyBuffer;
			}
		}

		/// <summary>
		/// Maps a signature OID to a signature ID, or 32767 when none matches. Both SHA1-with-RSA
		/// OIDs give 3 and both SHA1 DSA OIDs give 5, so those inputs lose which form was used. The
		/// plain RSA and DSA key OIDs are accepted too and give 0 and 4.
		/// </summary>
		public static int GetSigAlgorithmByOID(byte[] OID)
		{
			if (CompareContent(OID, SBConstants.__Global.SB_OID_RSAENCRYPTION.Data))
				return 0;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_MD2_RSAENCRYPTION.Data))
				return 1;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_MD5_RSAENCRYPTION.Data))
				return 2;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_SHA1_RSAENCRYPTION.Data))
				return 3;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_SHA1_RSAENCRYPTION2.Data))
				return 3;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_RSAPSS.Data))
				return SB_CERT_ALGORITHM_ID_RSAPSS;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_SHA1_DSA.Data) || 
				CompareContent(OID, SBConstants.__Global.SB_OID_DSA_SHA1_ALT.Data))
				return 5;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_DSA))
				return 4;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_SHA224_RSAENCRYPTION.Data))
				return 7;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_SHA256_RSAENCRYPTION.Data))
				return 8;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_SHA384_RSAENCRYPTION.Data))
				return 9;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_SHA512_RSAENCRYPTION.Data))
				return 10;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_RSASIGNATURE_RIPEMD160.Data))
				return SB_CERT_ALGORITHM_RSASIGNATURE_RIPEMD160;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_ECDSA_SHA1))
				return SB_CERT_ALGORITHM_SHA1_ECDSA;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_ECDSA_RECOMMENDED))
				return SB_CERT_ALGORITHM_RECOMMENDED_ECDSA;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_ECDSA_SHA224))
				return SB_CERT_ALGORITHM_SHA224_ECDSA;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_ECDSA_SHA256))
				return SB_CERT_ALGORITHM_SHA256_ECDSA;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_ECDSA_SHA384))
				return 19;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_ECDSA_SHA512))
				return 20;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_ECDSA_SPECIFIED))
				return 22;
			else return 32767;
		}

		/// <summary>
		/// Reverses most IDs from GetSigAlgorithmByOID: 3 always returns SB_OID_SHA1_RSAENCRYPTION
		/// and 5 returns SB_OID_SHA1_DSA. IDs 0 and 4 have no case here and yield EmptyBuffer;
		/// GetOIDByAlgorithm resolves them before deferring to this method.
		/// </summary>
		public static byte[] GetOIDBySigAlgorithm(int Algorithm)
		{
			switch (Algorithm) {
				case 1:
					return (byte[])SBConstants.__Global.SB_OID_MD2_RSAENCRYPTION;
				case 2:
					return (byte[])SBConstants.__Global.SB_OID_MD5_RSAENCRYPTION;
				case 3:
					return (byte[])SBConstants.__Global.SB_OID_SHA1_RSAENCRYPTION;
				case 5:
					return (byte[])SBConstants.__Global.SB_OID_SHA1_DSA;
				case 7:
					return (byte[])SBConstants.__Global.SB_OID_SHA224_RSAENCRYPTION;
				case 8:
					return (byte[])SBConstants.__Global.SB_OID_SHA256_RSAENCRYPTION;
				case 9:
					return (byte[])SBConstants.__Global.SB_OID_SHA384_RSAENCRYPTION;
				case 10:
					return (byte[])SBConstants.__Global.SB_OID_SHA512_RSAENCRYPTION;
				case 11:
					return (byte[])SBConstants.__Global.SB_OID_RSAPSS;
				case 12:
					return (byte[])SBConstants.__Global.SB_OID_RSAOAEP;
				case 13:
					return (byte[])SBConstants.__Global.SB_OID_RSASIGNATURE_RIPEMD160;
				case 15:
					return (byte[])SBConstants.__Global.SB_OID_ECDSA_SHA1;
				case 16:
					return (byte[])SBConstants.__Global.SB_OID_ECDSA_RECOMMENDED;
				case 17:
					return (byte[])SBConstants.__Global.SB_OID_ECDSA_SHA224;
				case 18:
					return (byte[])SBConstants.__Global.SB_OID_ECDSA_SHA256;
				case 19:
					return (byte[])SBConstants.__Global.SB_OID_ECDSA_SHA384;
				case 20:
					return (byte[])SBConstants.__Global.SB_OID_ECDSA_SHA512;
				case 22:
					return (byte[])SBConstants.__Global.SB_OID_ECDSA_SPECIFIED;
				default:
					return EmptyBuffer;
			}
		}

		/// <summary>
		/// Maps a digest OID to a hash ID, or 32767 when none matches. Each of the nine IDs maps
		/// back to the same OID in GetOIDByHashAlgorithm, and each passes IsHashAlgorithm: for
		/// example 28932 masked with 2147483392 is 28928.
		/// </summary>
		public static int GetHashAlgorithmByOID(byte[] OID)
		{
			if (CompareContent(OID, SBConstants.__Global.SB_OID_SHA1.Data))
				return 28929;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_MD2.Data))
				return 28931;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_MD4.Data))
				return 28936;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_MD5.Data))
				return 28930;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_SHA224.Data))
				return 28935;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_SHA256.Data))
				return 28932;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_SHA384.Data))
				return 28933;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_SHA512.Data))
				return 28934;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_RIPEMD160.Data))
				return 28937;
			else return 32767;
		}

		/// <summary>
		/// Reverses GetHashAlgorithmByOID; GetOIDByAlgorithm handles the same nine IDs and returns
		/// the same OIDs.
		/// </summary>
		public static byte[] GetOIDByHashAlgorithm(int Algorithm)
		{
			switch (Algorithm) {
				case 28929:
					return (byte[])SBConstants.__Global.SB_OID_SHA1;
				case 28931:
					return (byte[])SBConstants.__Global.SB_OID_MD2;
				case 28936:
					return (byte[])SBConstants.__Global.SB_OID_MD4;
				case 28930:
					return (byte[])SBConstants.__Global.SB_OID_MD5;
				case 28935:
					return (byte[])SBConstants.__Global.SB_OID_SHA224;
				case 28932:
					return (byte[])SBConstants.__Global.SB_OID_SHA256;
				case 28933:
					return (byte[])SBConstants.__Global.SB_OID_SHA384;
				case 28934:
					return (byte[])SBConstants.__Global.SB_OID_SHA512;
				case 28937:
					return (byte[])SBConstants.__Global.SB_OID_RIPEMD160;
				default:
					return EmptyBuffer;
			}
		}

		/// <summary>
		/// One lookup across keys, signatures, ciphers, digests and MACs, so a single call can
		/// classify an OID from any of these families. The chain stops at the first match and
		/// leaves 32767 when nothing matches. Where an OID also appears in GetHashAlgorithmByOID or
		/// GetSigAlgorithmByOID, the ID is the same; SB_OID_SHA256_RSAENCRYPTION gives 8 in both,
		/// and SB_OID_SHA256 gives 28932.
		/// </summary>
		public static int GetAlgorithmByOID(byte[] OID, [System.Runtime.InteropServices.DefaultParameterValue(false)] bool UseCryptoProvConstants)
		{
			int Result;
			if (CompareContent(OID, SBConstants.__Global.SB_OID_RSAENCRYPTION.Data))
				Result = 0;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_MD5_RSAENCRYPTION.Data))
				Result = 2;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_SHA1_RSAENCRYPTION.Data))
				Result = 3;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_SHA1_RSAENCRYPTION2.Data))
				Result = 3;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_SHA224_RSAENCRYPTION.Data))
				Result = 7;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_SHA256_RSAENCRYPTION.Data))
				Result = 8;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_SHA384_RSAENCRYPTION.Data))
				Result = 9;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_SHA512_RSAENCRYPTION.Data))
				Result = 10;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_RSASIGNATURE_RIPEMD160.Data))
				Result = SB_CERT_ALGORITHM_RSASIGNATURE_RIPEMD160;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_DSA.Data))
				Result = 4;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_SHA1_DSA.Data))
				Result = 5;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_ECDSA_SHA1.Data))
				Result = SB_CERT_ALGORITHM_SHA1_ECDSA;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_ECDSA_RECOMMENDED.Data))
				Result = SB_CERT_ALGORITHM_RECOMMENDED_ECDSA;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_ECDSA_SHA224.Data))
				Result = SB_CERT_ALGORITHM_SHA224_ECDSA;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_ECDSA_SHA256.Data))
				Result = SB_CERT_ALGORITHM_SHA256_ECDSA;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_ECDSA_SHA384.Data))
				Result = 19;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_ECDSA_SHA512.Data))
				Result = 20;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_RSAPSS.Data))
				Result = SB_CERT_ALGORITHM_ID_RSAPSS;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_DH.Data))
				Result = 6;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_MGF1.Data))
				Result = SB_CERT_MGF1;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_RC4.Data))
				Result = 28673;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_DES_EDE3_CBC.Data))
				Result = 28675;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_RC2_CBC.Data))
				Result = 28676;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_DES_CBC.Data))
				Result = 28674;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_AES128_CBC.Data))
				Result = 28677;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_AES192_CBC.Data))
				Result = 28678;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_AES256_CBC.Data))
				Result = 28679;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_SERPENT128_CBC.Data))
				Result = 28700;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_SERPENT192_CBC.Data))
				Result = 28701;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_SERPENT256_CBC.Data))
				Result = 28702;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_CAMELLIA128_CBC.Data))
				Result = 28697;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_CAMELLIA192_CBC.Data))
				Result = 28698;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_CAMELLIA256_CBC.Data))
				Result = 28699;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_CAST5_CBC.Data))
				Result = 28691;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_BLOWFISH_CBC.Data))
				Result = 28688;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_RABBIT.Data))
				Result = 28705;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_SEED.Data))
				Result = 28704;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_SHA1.Data))
				Result = 28929;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_MD2.Data))
				Result = 28931;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_MD4.Data))
				Result = 28936;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_MD5.Data))
				Result = 28930;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_SHA224.Data))
				Result = 28935;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_SHA256.Data))
				Result = 28932;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_SHA384.Data))
				Result = 28933;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_SHA512.Data))
				Result = 28934;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_RIPEMD160.Data))
				Result = 28937;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_HMACSHA1.Data))
				Result = 29441;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_HMACSHA1_PKCS.Data))
				Result = 29441;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_HMACSHA224.Data))
				Result = 29442;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_HMACSHA256.Data))
				Result = 29443;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_HMACSHA384.Data))
				Result = 29444;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_HMACSHA512.Data))
				Result = 29445;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_SSL3.Data))
				Result = 28939;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_UMAC32.Data))
				Result = 29456;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_UMAC64.Data))
				Result = 29457;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_UMAC96.Data))
				Result = 29458;
			else if (CompareContent(OID, SBConstants.__Global.SB_OID_UMAC128.Data))
				Result = 29459;
			else
				Result = 32767;

			// The translation runs after matching, so when the flag is set the no-match value
			// 32767 is also passed to NormalizeAlgorithmConstant; what comes back for any value is
			// decided there.
			if (UseCryptoProvConstants)
				Result = NormalizeAlgorithmConstant(Result);
			return Result;
		}

		/// <summary>
		/// Reverses GetAlgorithmByOID over ciphers, digests, MACs and key IDs. Any value without a
		/// case here goes to GetOIDBySigAlgorithm, so signature IDs such as 8 still resolve, and a
		/// value unknown to both ends at EmptyBuffer. Aliased inputs come back in one form: 29441
		/// yields SB_OID_HMACSHA1 even when the ID came from SB_OID_HMACSHA1_PKCS.
		/// </summary>
		public static byte[] GetOIDByAlgorithm(int Algorithm)
		{
			switch (Algorithm) {
				case 28673:
					return (byte[])SBConstants.__Global.SB_OID_RC4;
				case 28676:
					return (byte[])SBConstants.__Global.SB_OID_RC2_CBC;
				case 28675:
					return (byte[])SBConstants.__Global.SB_OID_DES_EDE3_CBC;
				case 28674:
					return (byte[])SBConstants.__Global.SB_OID_DES_CBC;
				case 28677:
					return (byte[])SBConstants.__Global.SB_OID_AES128_CBC;
				case 28678:
					return (byte[])SBConstants.__Global.SB_OID_AES192_CBC;
				case 28679:
					return (byte[])SBConstants.__Global.SB_OID_AES256_CBC;
				case 28697:
					return (byte[])SBConstants.__Global.SB_OID_CAMELLIA128_CBC;
				case 28698:
					return (byte[])SBConstants.__Global.SB_OID_CAMELLIA192_CBC;
				case 28699:
					return (byte[])SBConstants.__Global.SB_OID_CAMELLIA256_CBC;
				case 28700:
					return (byte[])SBConstants.__Global.SB_OID_SERPENT128_CBC;
				case 28701:
					return (byte[])SBConstants.__Global.SB_OID_SERPENT192_CBC;
				case 28702:
					return (byte[])SBConstants.__Global.SB_OID_SERPENT256_CBC;
				case 28929:
					return (byte[])SBConstants.__Global.SB_OID_SHA1;
				case 28931:
					return (byte[])SBConstants.__Global.SB_OID_MD2;
				case 28936:
					return (byte[])SBConstants.__Global.SB_OID_MD4;
				case 28930:
					return (byte[])SBConstants.__Global.SB_OID_MD5;
				case 28935:
					return (byte[])SBConstants.__Global.SB_OID_SHA224;
				case 28932:
					return (byte[])SBConstants.__Global.SB_OID_SHA256;
				case 28933:
					return (byte[])SBConstants.__Global.SB_OID_SHA384;
				case 28934:
					return (byte[])SBConstants.__Global.SB_OID_SHA512;
				case 28937:
					return (byte[])SBConstants.__Global.SB_OID_RIPEMD160;
				case 28939:
					return (byte[])SBConstants.__Global.SB_OID_SSL3;
				case 29441:
					return (byte[])SBConstants.__Global.SB_OID_HMACSHA1;
				case 29442:
					return (byte[])SBConstants.__Global.SB_OID_HMACSHA224;
				case 29443:
					return (byte[])SBConstants.__Global.SB_OID_HMACSHA256;
				case 29444:
					return (byte[])SBConstants.__Global.SB_OID_HMACSHA384;
				case 29445:
					return (byte[])SBConstants.__Global.SB_OID_HMACSHA512;
				case 29456:
					return (byte[])SBConstants.__Global.SB_OID_UMAC32;
				case 29457:
					return (byte[])SBConstants.__Global.SB_OID_UMAC64;
				case 29458:
					return (byte[])SBConstants.__Global.SB_OID_UMAC96;
				case 29459:
					return (byte[])SBConstants.__Global.SB_OID_UMAC128;
				case 0:
				case 29697:
					return (byte[])SBConstants.__Global.SB_OID_RSAENCRYPTION;
				// The named labels SB_CERT_ALGORITHM_RSASIGNATURE_RIPEMD160 and SB_CERT_MGF1 must
				// be constants that differ from every literal label in this switch, or it will not
				// compile.
				case SB_CERT_ALGORITHM_RSASIGNATURE_RIPEMD160:
					return (byte[])SBConstants.__Global.SB_OID_RSASIGNATURE_RIPEMD160;
				case 4:
				case 29698:
					return (byte[])SBConstants.__Global.SB_OID_DSA;
				// 29702 returns the recommended-ECDSA OID; it is in the group IsPublicKeyAlgorithm
				// accepts, since 29702 masked with 2147483392 is 29696.
				case 29702:
					return (byte[])SBConstants.__Global.SB_OID_ECDSA_RECOMMENDED;
				case 6:
				case 29703:
					return (byte[])SBConstants.__Global.SB_OID_DH;
				case SB_CERT_MGF1:
					return (byte[])SBConstants.__Global.SB_OID_MGF1;
				case 28688:
					return (byte[])SBConstants.__Global.SB_OID_BLOWFISH_CBC;
				case 28691:
					return (byte[])SBConstants.__Global.SB_OID_CAST5_CBC;
				default:
					return GetOIDBySigAlgorithm(Algorithm);
			}
		}

		/// <summary>
		/// Gives the digest a signature ID implies, as a hash ID in the numbering used by
		/// GetHashAlgorithmByOID: 8 (SHA256 with RSA) gives 28932, the ID of SB_OID_SHA256. IDs 3,
		/// 5 and 15 all give 28929. IDs without a case here, such as 0, 4, 11, 12, 16 and 22,
		/// return 32767.
		/// </summary>
		public static int GetHashAlgorithmBySigAlgorithm(int Algorithm)
		{
			switch (Algorithm) {
				case 1:
					return 28931;
				case 2:
					return 28930;
				case 3:
				case 5:
					return 28929;
				case 7:
					return 28935;
				case 8:
					return 28932;
				case 9:
					return 28933;
				case 10:
					return 28934;
				case 13:
					return 28937;
				case 15:
					return 28929;
				case 17:
					return 28935;
				case 18:
					return 28932;
				case 19:
					return 28933;
				case 20:
					return 28934;
				default:
					return 32767;
			}
		}

		/// <summary>
		/// Pairs a hash ID with its HMAC ID; 28932 gives 29443, the ID GetAlgorithmByOID returns
		/// for SB_OID_HMACSHA256. The MD5 and RIPEMD160 entries give 29446 and 29447, which
		/// GetOIDByAlgorithm has no case for, so asking it for their OID yields EmptyBuffer; both
		/// still pass IsMACAlgorithm because masking leaves 29440. Unmatched hashes return 32767.
		/// </summary>
		public static int GetHMACAlgorithmByHashAlgorithm(int Algorithm)
		{
			switch (Algorithm) {
				case 28929:
					return 29441;
				case 28930:
					return 29446;
				case 28935:
					return 29442;
				case 28932:
					return 29443;
				case 28933:
					return 29444;
				case 28934:
					return 29445;
				case 28937:
					return 29447;
				default:
					return 32767;
			}
		}

		/// <summary>
		/// Builds a signature ID from a key family and a hash ID; only SB_CERT_ALGORITHM_EC is
		/// handled, so any other BasePKAlg returns 32767 whatever the hash. Within EC it reverses
		/// GetHashAlgorithmBySigAlgorithm: hash 28933 gives 19, and
		/// GetHashAlgorithmBySigAlgorithm(19) gives 28933 back.
		/// </summary>
		public static int GetSigAlgorithmByHashAlgorithm(int BasePKAlg, int HashAlg)
		{
			// A hash with no case below, such as MD5's 28930, leaves this starting value in place.
			int Result = 32767;

			if (BasePKAlg == SB_CERT_ALGORITHM_EC)
				switch (HashAlg) {
					case 28929:
						Result = SB_CERT_ALGORITHM_SHA1_ECDSA;
						break;
					case 28935:
						Result = SB_CERT_ALGORITHM_SHA224_ECDSA;
						break;
					case 28932:
						Result = SB_CERT_ALGORITHM_SHA256_ECDSA;
						break;
					case 28933:
						Result = 19;
						break;
					case 28934:
						Result = 20;
						break;
				}

			return Result;
		}

		/// <summary>
		/// IDs are grouped by the bits above the low byte: masking with 2147483392 clears bits 0 to
		/// 7 and the sign bit, and the remainder is compared with the group value. Any ID from
		/// 28672 to 28927 passes this test; 28677, returned for the AES128 CBC OID, masks to 28672.
		/// Small IDs such as 0, 4 or 8 mask to 0, and 32767 masks to 32512, so they pass none of
		/// these four tests.
		/// </summary>
		public static bool IsSymmetricKeyAlgorithm(int Algorithm)
		{
			return (Algorithm & 2147483392) == 28672;
		}

		/// <summary>
		/// Accepts IDs from 28928 to 29183, which covers every hash ID that GetHashAlgorithmByOID
		/// returns, such as 28932.
		/// </summary>
		public static bool IsHashAlgorithm(int Algorithm)
		{
			return (Algorithm & 2147483392) == 28928;
		}

		/// <summary>
		/// Accepts IDs from 29440 to 29695: the HMAC and UMAC IDs 29441 to 29459 returned by
		/// GetAlgorithmByOID, and 29446 and 29447 from GetHMACAlgorithmByHashAlgorithm.
		/// </summary>
		public static bool IsMACAlgorithm(int Algorithm)
		{
			return (Algorithm & 2147483392) == 29440;
		}

		/// <summary>
		/// Accepts IDs from 29696 to 29951, so 29697, 29698, 29702 and 29703 pass, but the small
		/// key IDs 0, 4 and 6 returned by GetPKAlgorithmByOID do not.
		/// </summary>
		public static bool IsPublicKeyAlgorithm(int Algorithm)
		{
			return (Algorithm & 2147483392) == 29696;
		}
	}

}
