/*
 * Holds an RSA key in a .NET RSA object together with the PSS and OAEP settings (hash, salt size,
 * MGF hash, trailer, label) that signers read from it. Keys come in by generation or by importing
 * DER and go out through the two-call Save methods. Every replacement of the key goes through
 * SetKey, which disposes the previous RSA object. LoadParameters and SaveParameters copy the
 * settings to and from PSS or OAEP algorithm identifiers. The nested MetaClass reads and writes
 * their DER parameter blocks. BouncyCastle key parameters are built on demand from the exported
 * .NET values.
 */
using System;
using System.Security.Cryptography;
using SBASN1Tree;
using SBAlgorithmIdentifier;
using SBCryptoProv;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace SBPublicKeyCrypto
{
	/// <summary>
	/// An RSA key (PKCS#1 RSAPrivateKey for the secret part) with the PSS and OAEP settings it
	/// is used with. .NET holds the key.
	/// </summary>
	public class TElRSAKeyMaterial : TElPublicKeyMaterial
	{
		/// <summary>
		/// Null until a key is generated or loaded. SecretKey, Valid and Bits report that state,
		/// but SavePublic and the public number getters need a key loaded first.
		/// </summary>
		internal RSA FKey;
		/// <summary>
		/// Whether FKey holds the private part; it is only meaningful together with a non-null
		/// FKey.
		/// </summary>
		internal bool FSecretKey;
		/// <summary>
		/// Selects PKCS#1 RSAPublicKey or SubjectPublicKeyInfo for both LoadPublic and SavePublic.
		/// </summary>
		internal bool FRawPublicKey;
		/// <summary>
		/// The RSA signer uses this hash for PSS when neither its own setting nor the signature
		/// algorithm names one.
		/// </summary>
		internal int FHashAlgorithm;
		internal int FSaltSize;
		internal int FMGFHashAlgorithm;
		internal int FTrailerField;
		internal string FStrLabel;

		public TElRSAKeyMaterial(TElCustomCryptoProvider CryptoProvider = null) : base(CryptoProvider)
		{
			// These defaults equal the ones the MetaClass codec leaves out on writing: SHA-1 hash
			// and MGF1 hash, a 20-byte salt and trailer 1.
			FHashAlgorithm = SBConstants.__Global.SB_ALGORITHM_DGST_SHA1;
			FSaltSize = 20;
			FMGFHashAlgorithm = SBConstants.__Global.SB_ALGORITHM_DGST_SHA1;
			FTrailerField = 1;
			FStrLabel = "";
		}

		/// <summary>
		/// FKey is assigned only here, so the old RSA object is disposed before a new one is
		/// stored; passing null clears the key.
		/// </summary>
		private void SetKey(RSA Key, bool Secret)
		{
			if (FKey != null)
				FKey.Dispose();
			FKey = Key;
			FSecretKey = Secret;
		}

		protected override void Dispose(bool Disposing)
		{
			// The key is released only on an explicit Dispose, not from a finalizer path.
			if (Disposing)
				SetKey(null, false);
			base.Dispose(Disposing);
		}

		public override void Generate(int Bits)
		{
			// Bits is the modulus size, for example 2048, and a generated key always carries the
			// private part.
			SetKey(RSA.Create(Bits), true);
		}

		public override void LoadParameters(TElAlgorithmIdentifier AlgorithmIdentifier)
		{
			// Other identifier types leave all settings untouched. PSS sets the salt and trailer
			// but not the label, and OAEP sets the label but not the salt or trailer.
			if (AlgorithmIdentifier is TElRSAPSSAlgorithmIdentifier)
			{
				TElRSAPSSAlgorithmIdentifier PSS = (TElRSAPSSAlgorithmIdentifier)AlgorithmIdentifier;
				FHashAlgorithm = PSS.HashAlgorithm;
				FSaltSize = PSS.SaltSize;
				FMGFHashAlgorithm = PSS.MGFHashAlgorithm;
				FTrailerField = PSS.TrailerField;
			}
			else if (AlgorithmIdentifier is TElRSAOAEPAlgorithmIdentifier)
			{
				TElRSAOAEPAlgorithmIdentifier OAEP = (TElRSAOAEPAlgorithmIdentifier)AlgorithmIdentifier;
				FHashAlgorithm = OAEP.HashAlgorithm;
				FMGFHashAlgorithm = OAEP.MGFHashAlgorithm;
				FStrLabel = OAEP.StrLabel;
			}
		}

		public override void SaveParameters(TElAlgorithmIdentifier AlgorithmIdentifier)
		{
			if (AlgorithmIdentifier is TElRSAPSSAlgorithmIdentifier)
			{
				TElRSAPSSAlgorithmIdentifier PSS = (TElRSAPSSAlgorithmIdentifier)AlgorithmIdentifier;
				PSS.HashAlgorithm = FHashAlgorithm;
				PSS.SaltSize = FSaltSize;
				PSS.MGFHashAlgorithm = FMGFHashAlgorithm;
				PSS.TrailerField = FTrailerField;
			}
			else if (AlgorithmIdentifier is TElRSAOAEPAlgorithmIdentifier)
			{
				TElRSAOAEPAlgorithmIdentifier OAEP = (TElRSAOAEPAlgorithmIdentifier)AlgorithmIdentifier;
				OAEP.HashAlgorithm = FHashAlgorithm;
				OAEP.MGFHashAlgorithm = FMGFHashAlgorithm;
				OAEP.StrLabel = FStrLabel;
			}
		}

		/// <summary>
		/// With RawPublicKey a PKCS#1 RSAPublicKey, else a SubjectPublicKeyInfo.
		/// </summary>
		public override void LoadPublic(byte[] Buffer, int StartIndex, int Count)
		{
			// The key is built in a fresh object and stored only after the import returns, so an
			// import that throws leaves the current key in place.
			RSA Key = RSA.Create();
			if (FRawPublicKey)
				Key.ImportRSAPublicKey(new ReadOnlySpan<byte>(Buffer, StartIndex, Count), out _);
			else
				Key.ImportSubjectPublicKeyInfo(new ReadOnlySpan<byte>(Buffer, StartIndex, Count), out _);
			SetKey(Key, false);
		}

		public override void SavePublic(ref byte[] Buffer, int StartIndex, ref int Count)
		{
			// Writes the DER form that LoadPublic accepts with the same RawPublicKey setting,
			// using WriteBuffer's size negotiation.
			WriteBuffer(FRawPublicKey ? FKey.ExportRSAPublicKey() : FKey.ExportSubjectPublicKeyInfo(), ref Buffer, StartIndex, ref Count);
		}

		public override void LoadSecret(byte[] Buffer, int StartIndex, int Count)
		{
			RSA Key = RSA.Create();
			// Only PKCS#1 RSAPrivateKey DER is accepted. The factory relies on this throwing for
			// other formats so that it can try the next key type.
			Key.ImportRSAPrivateKey(new ReadOnlySpan<byte>(Buffer, StartIndex, Count), out _);
			SetKey(Key, true);
		}

		public override void SaveSecret(ref byte[] Buffer, int StartIndex, ref int Count)
		{
			// Without a private part an empty buffer is written, so Count comes back as 0.
			WriteBuffer(SecretKey ? FKey.ExportRSAPrivateKey() : SBUtils.__Global.EmptyBuffer, ref Buffer, StartIndex, ref Count);
		}

		public override TElPublicKeyMaterial Clone()
		{
			TElRSAKeyMaterial Result = new TElRSAKeyMaterial(FCryptoProvider);
			// The key is rebuilt from exported parameters, so the clone owns its own RSA object
			// and disposing one leaves the other usable.
			if (FKey != null)
				Result.SetKey(RSA.Create(FKey.ExportParameters(FSecretKey)), FSecretKey);
			Result.FRawPublicKey = FRawPublicKey;
			Result.FHashAlgorithm = FHashAlgorithm;
			Result.FSaltSize = FSaltSize;
			Result.FMGFHashAlgorithm = FMGFHashAlgorithm;
			Result.FTrailerField = FTrailerField;
			Result.FStrLabel = FStrLabel;
			return Result;
		}

		internal RsaKeyParameters GetPublicKeyParameters()
		{
			// Only the modulus and exponent are exported, so this also works for public-only keys.
			return DotNetUtilities.GetRsaPublicKey(FKey.ExportParameters(false));
		}

		internal RsaKeyParameters GetPrivateKeyParameters()
		{
			if (!SecretKey)
				throw new EElPublicKeyCryptoError("Private key is not available");
			// GetRsaKeyPair builds the CRT private parameters from the exported .NET values;
			// without a private part the library error is thrown instead.
			return (RsaKeyParameters)DotNetUtilities.GetRsaKeyPair(FKey.ExportParameters(true)).Private;
		}

		/// <summary>
		/// Writes a PKCS#1 RSAPrivateKey; a D of length 0 is derived from E, P and Q together with
		/// the CRT values.
		/// </summary>
		public bool EncodePrivateKey(byte[] N, int NIndex, int NSize, byte[] E, int EIndex, int ESize, byte[] D, int DIndex, int DSize,
			byte[] P, int PIndex, int PSize, byte[] Q, int QIndex, int QSize, ref byte[] OutBuffer, int OutIndex, ref int OutSize)
		{
			// All inputs are unsigned big-endian. When DSize is 0, D is the inverse of E modulo
			// (P-1)(Q-1). For example, P=61, Q=53 and E=17 give 60*52=3120 and D=2753, since
			// 17*2753 = 46801 = 15*3120+1.
			Org.BouncyCastle.Math.BigInteger Ep = new Org.BouncyCastle.Math.BigInteger(1, E, EIndex, ESize);
			Org.BouncyCastle.Math.BigInteger Pp = new Org.BouncyCastle.Math.BigInteger(1, P, PIndex, PSize);
			Org.BouncyCastle.Math.BigInteger Qp = new Org.BouncyCastle.Math.BigInteger(1, Q, QIndex, QSize);
			Org.BouncyCastle.Math.BigInteger P1 = Pp.Subtract(Org.BouncyCastle.Math.BigInteger.One);
			Org.BouncyCastle.Math.BigInteger Q1 = Qp.Subtract(Org.BouncyCastle.Math.BigInteger.One);
			Org.BouncyCastle.Math.BigInteger Dp = DSize > 0 ? new Org.BouncyCastle.Math.BigInteger(1, D, DIndex, DSize) : Ep.ModInverse(P1.Multiply(Q1));
			// The fields follow RSAPrivateKey order: version 0 (the one zero byte), N, E, D, P, Q,
			// D mod (P-1), D mod (Q-1) and Q^-1 mod P. N is passed as given, while the others are
			// reduced to minimal unsigned form. Continuing the example: dP = 2753 mod 60 = 53, dQ
			// = 2753 mod 52 = 49, and qInv = 38 because 53*38 = 2014 = 33*61+1.
			byte[] Encoded = WriteIntegers(new byte[1], SBUtils.__Global.CloneBuffer(N, NIndex, NSize), Ep.ToByteArrayUnsigned(),
				Dp.ToByteArrayUnsigned(), Pp.ToByteArrayUnsigned(), Qp.ToByteArrayUnsigned(), Dp.Mod(P1).ToByteArrayUnsigned(),
				Dp.Mod(Q1).ToByteArrayUnsigned(), Qp.ModInverse(Pp).ToByteArrayUnsigned());
			// Returns false, with OutSize set to the encoded length, when OutBuffer is null or
			// short.
			return WriteBuffer(Encoded, ref OutBuffer, OutIndex, ref OutSize);
		}

		public override TElPublicKeyMaterial.MetaClass GetMetaClass()
		{
			return MetaClass.Instance;
		}

		public override bool SecretKey
		{
			get { return FKey != null && FSecretKey; }
		}

		// .NET refuses an inconsistent RSA key on import, so a loaded key is a valid one.
		public override bool Valid
		{
			get { return FKey != null; }
		}

		public override int Bits
		{
			// KeySize is in bits, and 0 is returned when no key is loaded.
			get { return FKey != null ? FKey.KeySize : 0; }
		}

		public bool RawPublicKey
		{
			get { return FRawPublicKey; }
			set { FRawPublicKey = value; }
		}

		public byte[] PublicModulus
		{
			// The modulus bytes are big-endian as .NET exports them, and a key must be loaded
			// first.
			get { return FKey.ExportParameters(false).Modulus; }
		}

		public byte[] PublicExponent
		{
			get { return FKey.ExportParameters(false).Exponent; }
		}

		public byte[] PrivateExponent
		{
			// Returns an empty buffer rather than throwing for a public-only key.
			get { return SecretKey ? FKey.ExportParameters(true).D : SBUtils.__Global.EmptyBuffer; }
		}

		// MGF1 takes the hash set here too, as openssl and .NET sign PSS.
		public int HashAlgorithm
		{
			get { return FHashAlgorithm; }
			// Setting the hash also overwrites the MGF hash. MGFAlgorithm has no setter, so a
			// different MGF hash can only come from LoadParameters.
			set { FHashAlgorithm = value; FMGFHashAlgorithm = value; }
		}

		public int SaltSize
		{
			get { return FSaltSize; }
			set { FSaltSize = value; }
		}

		public int MGFAlgorithm
		{
			get { return FMGFHashAlgorithm; }
		}

		public int TrailerField
		{
			get { return FTrailerField; }
		}

		public string StrLabel
		{
			get { return FStrLabel; }
		}

		/// <summary>
		/// Codec of RSASSA-PSS-params and RSAES-OAEP-params (RFC 4055): fields equal to their
		/// defaults are omitted on writing and taken when absent on reading.
		/// </summary>
		public new class MetaClass : TElPublicKeyMaterial.MetaClass
		{
			private static readonly MetaClass FInstance = new MetaClass();

			protected internal MetaClass() : base()
			{
			}

			public static new MetaClass Instance
			{
				get { return FInstance; }
			}

			/// <summary>
			/// Returns null unless the buffer parses to exactly one top-level SEQUENCE, and both
			/// Read...Params methods then return false.
			/// </summary>
			private static TElASN1ConstrainedTag ReadParams(byte[] Buffer, int StartIndex, int Count)
			{
				TElASN1ConstrainedTag Tag = new TElASN1ConstrainedTag();
				if (!Tag.LoadFromBuffer(Buffer, StartIndex, Count) || Tag.Count != 1 || !Tag.GetField(0).CheckType(SBASN1.__Global.SB_ASN1_SEQUENCE, true))
					return null;
				return (TElASN1ConstrainedTag)Tag.GetField(0);
			}

			// The algorithm OID of an AlgorithmIdentifier, or null.
			private static byte[] ReadAlgorithm(TElASN1CustomTag Tag)
			{
				TElASN1ConstrainedTag Seq = Tag as TElASN1ConstrainedTag;
				// An AlgorithmIdentifier must be a SEQUENCE of an OID plus at most one parameter;
				// any other shape gives null.
				if (Seq == null || !Seq.CheckType(SBASN1.__Global.SB_ASN1_SEQUENCE, true) || Seq.Count < 1 || Seq.Count > 2 ||
					!Seq.GetField(0).CheckType(SBASN1.__Global.SB_ASN1_OID, false))
					return null;
				return ((TElASN1SimpleTag)Seq.GetField(0)).Content;
			}

			private static int ReadHashAlgorithm(TElASN1CustomTag Tag)
			{
				byte[] OID = ReadAlgorithm(Tag);
				// An unreadable identifier gives SB_ALGORITHM_UNKNOWN, which makes the enclosing
				// Read...Params call return false.
				return OID != null ? SBUtils.__Global.GetHashAlgorithmByOID(OID) : SBConstants.__Global.SB_ALGORITHM_UNKNOWN;
			}

			// Only MGF1 is defined; its parameter is the hash AlgorithmIdentifier.
			private static int ReadMGFHashAlgorithm(TElASN1CustomTag Tag)
			{
				// Anything other than MGF1 with a hash parameter gives SB_ALGORITHM_UNKNOWN.
				if (!SBUtils.__Global.CompareContent(ReadAlgorithm(Tag), SBConstants.__Global.SB_OID_MGF1) || ((TElASN1ConstrainedTag)Tag).Count != 2)
					return SBConstants.__Global.SB_ALGORITHM_UNKNOWN;
				return ReadHashAlgorithm(((TElASN1ConstrainedTag)Tag).GetField(1));
			}

			private static byte[] WriteHashAlgorithm(int HashAlgorithm)
			{
				// Hash identifiers are written with an explicit NULL parameter.
				return SBASN1.__Global.WriteSequence(new byte[][] { SBASN1.__Global.WriteOID(SBUtils.__Global.GetOIDByHashAlgorithm(HashAlgorithm)),
					SBASN1.__Global.WriteNULL() });
			}

			private static byte[] WriteMGF1(int HashAlgorithm)
			{
				return SBASN1.__Global.WriteSequence(new byte[][] { SBASN1.__Global.WriteOID(SBConstants.__Global.SB_OID_MGF1),
					WriteHashAlgorithm(HashAlgorithm) });
			}

			public bool ReadPSSParams(byte[] Buffer, int StartIndex, int Count, ref int HashAlgorithm, ref int SaltSize, ref int MGF,
				ref int MGFHashAlgorithm, ref int TrailerField)
			{
				// Defaults are set first, so omitted fields keep them and the out values are
				// defined even when false is returned.
				HashAlgorithm = SBConstants.__Global.SB_ALGORITHM_DGST_SHA1;
				SaltSize = 20;
				MGF = 0x201;
				MGFHashAlgorithm = SBConstants.__Global.SB_ALGORITHM_DGST_SHA1;
				TrailerField = 1;
				TElASN1ConstrainedTag Params = ReadParams(Buffer, StartIndex, Count);
				if (Params == null)
					return false;
				// Each field must be a context-tagged wrapper around one element: 0xA0 is [0]
				// hash, 0xA1 is [1] mask generation, 0xA2 is [2] salt length and 0xA3 is [3]
				// trailer. Field order is not checked, a repeated tag overwrites the earlier
				// value, and an unknown tag or a non-INTEGER salt or trailer returns false.
				for (int I = 0; I < Params.Count; I++)
				{
					TElASN1ConstrainedTag Field = Params.GetField(I) as TElASN1ConstrainedTag;
					if (Field == null || Field.Count != 1)
						return false;
					bool IsInteger = Field.GetField(0).CheckType(SBASN1.__Global.SB_ASN1_INTEGER, false);
					if (Field.TagId == 0xA0)
						HashAlgorithm = ReadHashAlgorithm(Field.GetField(0));
					else if (Field.TagId == 0xA1)
						MGFHashAlgorithm = ReadMGFHashAlgorithm(Field.GetField(0));
					else if (Field.TagId == 0xA2 && IsInteger)
						SaltSize = SBASN1Tree.__Global.ASN1ReadInteger((TElASN1SimpleTag)Field.GetField(0));
					else if (Field.TagId == 0xA3 && IsInteger)
						TrailerField = SBASN1Tree.__Global.ASN1ReadInteger((TElASN1SimpleTag)Field.GetField(0));
					else
						return false;
				}
				// Returns true only when both hashes resolved; for example, an MGF other than MGF1
				// leaves MGFHashAlgorithm unknown and gives false.
				return HashAlgorithm != SBConstants.__Global.SB_ALGORITHM_UNKNOWN && MGFHashAlgorithm != SBConstants.__Global.SB_ALGORITHM_UNKNOWN;
			}

			public bool ReadOAEPParams(byte[] Buffer, int StartIndex, int Count, ref int HashAlgorithm, ref int MGFHashAlgorithm, ref string StrLabel)
			{
				// The defaults are SHA-1 for both hashes and an empty label.
				HashAlgorithm = SBConstants.__Global.SB_ALGORITHM_DGST_SHA1;
				MGFHashAlgorithm = SBConstants.__Global.SB_ALGORITHM_DGST_SHA1;
				StrLabel = "";
				TElASN1ConstrainedTag Params = ReadParams(Buffer, StartIndex, Count);
				if (Params == null)
					return false;
				for (int I = 0; I < Params.Count; I++)
				{
					TElASN1ConstrainedTag Field = Params.GetField(I) as TElASN1ConstrainedTag;
					if (Field == null || Field.Count != 1)
						return false;
					// Uses the same field rules as ReadPSSParams for [0] and [1]. Field [2] must
					// be the specified-source identifier holding an OCTET STRING, whose bytes
					// become StrLabel; any other tag or shape gives false.
					if (Field.TagId == 0xA0)
						HashAlgorithm = ReadHashAlgorithm(Field.GetField(0));
					else if (Field.TagId == 0xA1)
						MGFHashAlgorithm = ReadMGFHashAlgorithm(Field.GetField(0));
					else if (Field.TagId == 0xA2 && SBUtils.__Global.CompareContent(ReadAlgorithm(Field.GetField(0)), SBConstants.__Global.SB_OID_OAEP_SRC_SPECIFIED) &&
						((TElASN1ConstrainedTag)Field.GetField(0)).Count == 2 &&
						((TElASN1ConstrainedTag)Field.GetField(0)).GetField(1).CheckType(SBASN1.__Global.SB_ASN1_OCTETSTRING, false))
						StrLabel = SBUtils.__Global.StringOfBytes(((TElASN1SimpleTag)((TElASN1ConstrainedTag)Field.GetField(0)).GetField(1)).Content);
					else
						return false;
				}
				return HashAlgorithm != SBConstants.__Global.SB_ALGORITHM_UNKNOWN && MGFHashAlgorithm != SBConstants.__Global.SB_ALGORITHM_UNKNOWN;
			}

			public byte[] WritePSSParams(int HashAlgorithm, int SaltSize, int MGFHashAlgorithm, int TrailerField)
			{
				// A null entry marks a field at its default. For example, SHA-256, a 32-byte salt,
				// MGF1 with SHA-256 and trailer 1 produce entries for [0], [1] and [2], with null
				// for [3].
				return SBASN1.__Global.WriteSequence(new byte[][] {
					HashAlgorithm != SBConstants.__Global.SB_ALGORITHM_DGST_SHA1 ? SBASN1.__Global.WritePrimitive(0xA0, WriteHashAlgorithm(HashAlgorithm)) : null,
					MGFHashAlgorithm != SBConstants.__Global.SB_ALGORITHM_DGST_SHA1 ? SBASN1.__Global.WritePrimitive(0xA1, WriteMGF1(MGFHashAlgorithm)) : null,
					SaltSize != 20 ? SBASN1.__Global.WritePrimitive(0xA2, SBASN1.__Global.WriteInteger(SaltSize, SBASN1.__Global.SB_ASN1_INTEGER)) : null,
					TrailerField != 1 ? SBASN1.__Global.WritePrimitive(0xA3, SBASN1.__Global.WriteInteger(TrailerField, SBASN1.__Global.SB_ASN1_INTEGER)) : null });
			}

			public byte[] WriteOAEPParams(int HashAlgorithm, int MGFHashAlgorithm, string StrLabel)
			{
				// A null or empty label counts as the default and is left out. The label is
				// written as the bytes of the string.
				return SBASN1.__Global.WriteSequence(new byte[][] {
					HashAlgorithm != SBConstants.__Global.SB_ALGORITHM_DGST_SHA1 ? SBASN1.__Global.WritePrimitive(0xA0, WriteHashAlgorithm(HashAlgorithm)) : null,
					MGFHashAlgorithm != SBConstants.__Global.SB_ALGORITHM_DGST_SHA1 ? SBASN1.__Global.WritePrimitive(0xA1, WriteMGF1(MGFHashAlgorithm)) : null,
					!string.IsNullOrEmpty(StrLabel) ? SBASN1.__Global.WritePrimitive(0xA2, SBASN1.__Global.WriteSequence(new byte[][] {
						SBASN1.__Global.WriteOID(SBConstants.__Global.SB_OID_OAEP_SRC_SPECIFIED),
						SBASN1.__Global.WriteOctetString(SBUtils.__Global.BytesOfString(StrLabel)) })) : null });
			}
		}
	}
}
