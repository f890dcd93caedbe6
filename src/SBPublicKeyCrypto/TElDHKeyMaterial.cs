/*
 * Holds a finite-field Diffie-Hellman key as unsigned big-endian byte arrays, with BouncyCastle
 * doing the number work. Generate fills every field from a standard group. LoadParameters and
 * SaveParameters exchange p, q and g with an algorithm identifier. The public and secret loaders
 * read DER, and the savers write it through WriteBuffer. An empty X marks a public-only key, which
 * SecretKey, Valid and SaveSecret test.
 */
using SBASN1Tree;
using SBAlgorithmIdentifier;
using SBCryptoProv;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace SBPublicKeyCrypto
{
	/// <summary>
	/// A finite-field Diffie-Hellman key (BouncyCastle). The secret part is saved as PKCS#8 with
	/// dhpublicnumber DomainParameters (RFC 3279) and x as INTEGER; the public part as the
	/// INTEGER y.
	/// </summary>
	public class TElDHKeyMaterial : TElPublicKeyMaterial
	{
		internal byte[] FP;
		internal byte[] FQ;
		internal byte[] FG;
		internal byte[] FY;
		internal byte[] FX;

		// Generating a group takes minutes, so Generate picks the smallest published one of at
		// least the size asked for.
		private static readonly DHParameters[] Groups = new DHParameters[] { DHStandardGroups.rfc2409_768, DHStandardGroups.rfc2409_1024,
			DHStandardGroups.rfc3526_1536, DHStandardGroups.rfc7919_ffdhe2048, DHStandardGroups.rfc7919_ffdhe3072,
			DHStandardGroups.rfc7919_ffdhe4096, DHStandardGroups.rfc7919_ffdhe6144, DHStandardGroups.rfc7919_ffdhe8192 };

		public TElDHKeyMaterial(TElCustomCryptoProvider CryptoProvider = null) : base(CryptoProvider)
		{
			FP = FQ = FG = FY = FX = SBUtils.__Global.EmptyBuffer;
		}

		public override void Generate(int Bits)
		{
			// The loop runs from the largest group down and keeps overwriting, so the last match
			// is the smallest group that is big enough. Asking for 1000 bits gives the 1024-bit
			// group, 2000 gives ffdhe2048, and anything over 8192 falls back to ffdhe8192.
			DHParameters Group = Groups[Groups.Length - 1];
			for (int I = Groups.Length - 1; I >= 0; I--)
				if (Groups[I].P.BitLength >= Bits)
					Group = Groups[I];
			DHKeyPairGenerator Generator = new DHKeyPairGenerator();
			Generator.Init(new DHKeyGenerationParameters(new SecureRandom(), Group));
			Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair Pair = Generator.GenerateKeyPair();
			// ToByteArrayUnsigned drops the sign octet, keeping the unsigned form the other
			// members expect.
			FP = Group.P.ToByteArrayUnsigned();
			FG = Group.G.ToByteArrayUnsigned();
			FQ = Group.Q.ToByteArrayUnsigned();
			FY = ((DHPublicKeyParameters)Pair.Public).Y.ToByteArrayUnsigned();
			FX = ((DHPrivateKeyParameters)Pair.Private).X.ToByteArrayUnsigned();
		}

		public override void LoadParameters(TElAlgorithmIdentifier AlgorithmIdentifier)
		{
			// Other identifier types are ignored, and Y and X stay as they were.
			if (AlgorithmIdentifier is TElDHAlgorithmIdentifier)
			{
				FP = ((TElDHAlgorithmIdentifier)AlgorithmIdentifier).P;
				FQ = ((TElDHAlgorithmIdentifier)AlgorithmIdentifier).Q;
				FG = ((TElDHAlgorithmIdentifier)AlgorithmIdentifier).G;
			}
		}

		public override void SaveParameters(TElAlgorithmIdentifier AlgorithmIdentifier)
		{
			if (AlgorithmIdentifier is TElDHAlgorithmIdentifier)
			{
				((TElDHAlgorithmIdentifier)AlgorithmIdentifier).P = FP;
				((TElDHAlgorithmIdentifier)AlgorithmIdentifier).Q = FQ;
				((TElDHAlgorithmIdentifier)AlgorithmIdentifier).G = FG;
			}
		}

		public override void LoadPublic(byte[] Buffer, int StartIndex, int Count)
		{
			FY = Unsigned(ReadElement(Buffer, StartIndex, Count));
			// Loading a public value drops any old secret, so the key becomes public-only.
			FX = SBUtils.__Global.EmptyBuffer;
		}

		public override void SavePublic(ref byte[] Buffer, int StartIndex, ref int Count)
		{
			WriteBuffer(SBASN1.__Global.WriteInteger(FY, SBASN1.__Global.SB_ASN1_INTEGER), ref Buffer, StartIndex, ref Count);
		}

		public override void LoadSecret(byte[] Buffer, int StartIndex, int Count)
		{
			TElASN1ConstrainedTag Info = ReadElement(Buffer, StartIndex, Count) as TElASN1ConstrainedTag;
			// Exactly three fields are accepted: the version, the AlgorithmIdentifier and the
			// private key OCTET STRING; the version value itself is not checked.
			TElASN1ConstrainedTag Algorithm = Info != null && Info.Count == 3 ? Info.GetField(1) as TElASN1ConstrainedTag : null;
			if (Algorithm == null || Algorithm.Count != 2 || !Algorithm.GetField(0).CheckType(SBASN1.__Global.SB_ASN1_OID, false) ||
				!SBUtils.__Global.CompareContent(((TElASN1SimpleTag)Algorithm.GetField(0)).Content, SBConstants.__Global.SB_OID_DH) ||
				!Info.GetField(2).CheckType(SBASN1.__Global.SB_ASN1_OCTETSTRING, false))
				throw new EElPublicKeyCryptoError("Invalid key material");
			byte[][] Domain = ReadIntegers(Algorithm.GetField(1), 3);
			byte[] Key = ((TElASN1SimpleTag)Info.GetField(2)).Content;
			FX = Unsigned(ReadElement(Key, 0, Key.Length));
			// The domain is read in the order p, g, q, the same order in which SaveSecret writes
			// it.
			FP = Domain[0];
			FG = Domain[1];
			FQ = Domain[2];
			// PKCS#8 carries no public value, so y is recomputed as g^x mod p: with p = 23, g = 5
			// and x = 6, y = 15625 mod 23 = 8.
			FY = ToBigInteger(FG).ModPow(ToBigInteger(FX), ToBigInteger(FP)).ToByteArrayUnsigned();
		}

		public override void SaveSecret(ref byte[] Buffer, int StartIndex, ref int Count)
		{
			byte[] Encoded = SBUtils.__Global.EmptyBuffer;
			// A public-only key saves as an empty buffer.
			if (SecretKey)
				Encoded = SBASN1.__Global.WriteSequence(new byte[][] { SBASN1.__Global.WriteInteger(0, SBASN1.__Global.SB_ASN1_INTEGER),
					SBASN1.__Global.WriteSequence(new byte[][] { SBASN1.__Global.WriteOID(SBConstants.__Global.SB_OID_DH), WriteIntegers(FP, FG, FQ) }),
					SBASN1.__Global.WriteOctetString(SBASN1.__Global.WriteInteger(FX, SBASN1.__Global.SB_ASN1_INTEGER)) });
			WriteBuffer(Encoded, ref Buffer, StartIndex, ref Count);
		}

		public override TElPublicKeyMaterial Clone()
		{
			// The clone shares these arrays; they are not copied.
			TElDHKeyMaterial Result = new TElDHKeyMaterial(FCryptoProvider);
			Result.FP = FP;
			Result.FQ = FQ;
			Result.FG = FG;
			Result.FY = FY;
			Result.FX = FX;
			return Result;
		}

		public override bool SecretKey
		{
			get { return FX.Length > 0; }
		}

		public override bool Valid
		{
			get
			{
				// For a secret key, y must equal g^x mod p; in the example above, x = 6 with y = 8
				// passes.
				return FY.Length > 0 && (!SecretKey || ToBigInteger(FG).ModPow(ToBigInteger(FX), ToBigInteger(FP)).Equals(ToBigInteger(FY)));
			}
		}

		public override int Bits
		{
			get { return ToBigInteger(FP).BitLength; }
		}

		public byte[] P
		{
			get { return FP; }
		}

		public byte[] G
		{
			get { return FG; }
		}

		public byte[] Y
		{
			get { return FY; }
		}

		public byte[] X
		{
			get { return FX; }
		}
	}
}
