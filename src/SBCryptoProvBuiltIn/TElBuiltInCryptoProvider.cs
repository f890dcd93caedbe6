/*
 * Runs the built-in provider's work: symmetric decryption through the TElBuiltInSymmetricCrypto
 * classes, RSA decryption and signing through .NET RSA, and hashes and HMACs through
 * IncrementalHash or BouncyCastle. Each Init call checks the algorithm, builds a
 * TElBuiltInCryptoContext and fills one slot: FCipher for symmetric work, FKey for RSA, FHash for
 * hashing. The Update and Final calls cast the context back and branch on which slot is set, so
 * only contexts made here can be passed in. Output sizes follow a two-call rule: a null buffer
 * asks for the size, a real buffer takes the data.
 */
using System.Security.Cryptography;
using SBCryptoProv;
using SBCryptoProvBuiltInSym;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;
using RDN = SBRDN.TElRelativeDistinguishedName;
using PF = SBUtils.TSBProgressFunc;

namespace SBCryptoProvBuiltIn
{
	/// <summary>
	/// The provider the manager always has: 3DES-CBC and the identity cipher (decrypt), the
	/// hashes and HMACs, and RSA (PKCS#1 or OAEP decrypt, PKCS#1 or PSS sign). .NET does the
	/// work; BouncyCastle only the hashes .NET lacks.
	/// </summary>
	public class TElBuiltInCryptoProvider : TElCustomCryptoProvider
	{
		/// <summary>
		/// FindSymmetric walks this array in order, and the first class that claims a code or OID
		/// wins.
		/// </summary>
		private static readonly TElBuiltInSymmetricCrypto.MetaClass[] FSymmetric = new TElBuiltInSymmetricCrypto.MetaClass[] {
			TElBuiltInIdentitySymmetricCrypto.MetaClass.instance, TElBuiltIn3DESSymmetricCrypto.MetaClass.instance };

		public override void Init()
		{
		}

		private static EElCryptoProviderError Unsupported()
		{
			return new EElBuiltInCryptoProviderError("Unsupported operation");
		}

		private static EElCryptoProviderError TooSmall()
		{
			return new EElBuiltInCryptoProviderError("Buffer too small");
		}

		private static TElBuiltInSymmetricCrypto.MetaClass FindSymmetric(int Algorithm)
		{
			foreach (TElBuiltInSymmetricCrypto.MetaClass M in FSymmetric)
				if (M.IsAlgorithmSupported(Algorithm))
					return M;
			return null;
		}

		// The identity cipher's OID is unknown to GetAlgorithmByOID, so OIDs go to the classes.
		private static TElBuiltInSymmetricCrypto.MetaClass FindSymmetric(byte[] AlgOID)
		{
			foreach (TElBuiltInSymmetricCrypto.MetaClass M in FSymmetric)
				if (M.IsAlgorithmSupported(AlgOID))
					return M;
			return null;
		}

		// A MAC code gives the hash under it; a hash code is kept.
		private static int HashOf(int Algorithm)
		{
			if (!SBUtils.__Global.IsMACAlgorithm(Algorithm))
				return Algorithm;
			// Each of these seven hash codes is tried until its HMAC code equals Algorithm. If
			// Algorithm is the code GetHMACAlgorithmByHashAlgorithm gives for 28932, the loop
			// returns 28932, which GetHashName maps to SHA256.
			foreach (int H in new int[] { 28929, 28930, 28932, 28933, 28934, 28935, 28937 })
				if (SBUtils.__Global.GetHMACAlgorithmByHashAlgorithm(H) == Algorithm)
					return H;
			return SBConstants.__Global.SB_ALGORITHM_UNKNOWN;
		}

		/// <summary>
		/// The five hashes .NET serves here; false sends the caller on to CreateDigest.
		/// </summary>
		private static bool GetHashName(int Algorithm, out HashAlgorithmName Name)
		{
			switch (Algorithm)
			{
				case 28929: Name = HashAlgorithmName.SHA1; return true;
				case 28930: Name = HashAlgorithmName.MD5; return true;
				case 28932: Name = HashAlgorithmName.SHA256; return true;
				case 28933: Name = HashAlgorithmName.SHA384; return true;
				case 28934: Name = HashAlgorithmName.SHA512; return true;
				default: Name = default(HashAlgorithmName); return false;
			}
		}

		/// <summary>
		/// BouncyCastle digests for four codes GetHashName lacks; the two switches share no code,
		/// so each supported hash has one source, and null means not built in.
		/// </summary>
		private static IDigest CreateDigest(int Algorithm)
		{
			switch (Algorithm)
			{
				case 28935: return new Sha224Digest();
				case 28931: return new MD2Digest();
				case 28936: return new MD4Digest();
				case 28937: return new RipeMD160Digest();
				default: return null;
			}
		}

		/// <summary>
		/// A hash or MAC code passes when the hash under it has a .NET name or a BouncyCastle
		/// digest; the digest made for this test is dropped.
		/// </summary>
		private static bool IsHashSupported(int Algorithm)
		{
			HashAlgorithmName Name;
			if (!SBUtils.__Global.IsHashAlgorithm(Algorithm) && !SBUtils.__Global.IsMACAlgorithm(Algorithm))
				return false;
			return GetHashName(HashOf(Algorithm), out Name) || CreateDigest(HashOf(Algorithm)) != null;
		}

		/// <summary>
		/// RSA, any code a symmetric class claims, or a supported hash or MAC passes, for every
		/// mode.
		/// </summary>
		public override bool IsAlgorithmSupported(int Algorithm, int Mode)
		{
			return Algorithm == 29697 || FindSymmetric(Algorithm) != null || IsHashSupported(Algorithm);
		}

		public override bool IsAlgorithmSupported(byte[] AlgOID, byte[] AlgParams, int Mode)
		{
			return FindSymmetric(AlgOID) != null || IsAlgorithmSupported(SBUtils.__Global.GetAlgorithmByOID(AlgOID, true), Mode);
		}

		/// <summary>
		/// Operation 2 is decrypt and 4 is sign. The key may be another provider's: that provider
		/// hands its secret over, and the work is done on a key made here.
		/// </summary>
		public override bool IsOperationSupported(int Operation, int Algorithm, int Mode, TElCustomCryptoKey Key, RDN Params)
		{
			// The answer depends only on Operation and Algorithm.
			return (Operation == 2 && (Algorithm == 29697 || FindSymmetric(Algorithm) != null)) || (Operation == 4 && Algorithm == 29697);
		}

		/// <summary>
		/// Shared by both GetAlgorithmProperty overloads; an unrecognised PropID gives an empty
		/// buffer. For 3DES the key-size property encodes 24 and the block-size property 8.
		/// </summary>
		private static byte[] LengthProperty(int KeyLen, int BlockLen, byte[] PropID)
		{
			if (SBUtils.__Global.CompareContent(PropID, SBCryptoProv.__Global.SB_ALGPROP_DEFAULT_KEY_SIZE))
				return SBCryptoProvUtils.__Global.GetBufferFromInteger(KeyLen);
			if (SBUtils.__Global.CompareContent(PropID, SBCryptoProv.__Global.SB_ALGPROP_BLOCK_SIZE))
				return SBCryptoProvUtils.__Global.GetBufferFromInteger(BlockLen);
			return SBUtils.__Global.EmptyBuffer;
		}

		/// <summary>
		/// Only symmetric classes have lengths, so RSA, hashes and unknown codes give an empty
		/// buffer.
		/// </summary>
		public override byte[] GetAlgorithmProperty(int Algorithm, int Mode, byte[] PropID)
		{
			int KeyLen = 0, BlockLen = 0;
			TElBuiltInSymmetricCrypto.MetaClass M = FindSymmetric(Algorithm);
			if (M == null)
				return SBUtils.__Global.EmptyBuffer;
			M.GetDefaultKeyAndBlockLengths(Algorithm, ref KeyLen, ref BlockLen);
			return LengthProperty(KeyLen, BlockLen, PropID);
		}

		public override byte[] GetAlgorithmProperty(byte[] AlgOID, byte[] AlgParams, int Mode, byte[] PropID)
		{
			int KeyLen = 0, BlockLen = 0;
			TElBuiltInSymmetricCrypto.MetaClass M = FindSymmetric(AlgOID);
			if (M == null)
				return GetAlgorithmProperty(SBUtils.__Global.GetAlgorithmByOID(AlgOID, true), Mode, PropID);
			M.GetDefaultKeyAndBlockLengths(AlgOID, ref KeyLen, ref BlockLen);
			return LengthProperty(KeyLen, BlockLen, PropID);
		}

		// Only the public-key class (3) is fixed by the code; other algorithms report none.
		public override int GetAlgorithmClass(int Algorithm)
		{
			return SBUtils.__Global.IsPublicKeyAlgorithm(Algorithm) ? 3 : 0;
		}

		public override int GetAlgorithmClass(byte[] AlgOID, byte[] AlgParams)
		{
			return GetAlgorithmClass(SBUtils.__Global.GetAlgorithmByOID(AlgOID, true));
		}

		public override TElCustomCryptoProvider GetDefaultInstance()
		{
			// Hands back the shared instance from __Global rather than this object.
			return __Global.BuiltInCryptoProvider();
		}

		public override TElCustomCryptoKey CreateKey(int Algorithm, int Mode, RDN Params = null)
		{
			// The new key holds just the algorithm code and no material.
			if (!IsAlgorithmSupported(Algorithm, Mode))
				throw new EElBuiltInCryptoProviderError(string.Format("Unsupported algorithm ({0})", Algorithm));
			return new TElBuiltInCryptoKey(this, Algorithm);
		}

		public override TElCustomCryptoKey CreateKey(byte[] AlgOID, byte[] AlgParams, RDN Params = null)
		{
			if (!IsAlgorithmSupported(AlgOID, AlgParams, 0))
				throw new EElBuiltInCryptoProviderError(string.Format("Unsupported algorithm ({0})", SBUtils.__Global.OIDToStr(AlgOID)));
			return new TElBuiltInCryptoKey(this, SBUtils.__Global.GetAlgorithmByOID(AlgOID, true));
		}

		public override void ReleaseKey(ref TElCustomCryptoKey Key)
		{
			// FreeAndNil takes an object reference, so the key goes through a local and the
			// caller's variable is cleared afterwards; ReleaseCryptoContext does the same.
			object Obj = Key;
			SBUtils.__Global.FreeAndNil(ref Obj);
			Key = null;
		}

		public override TElCustomCryptoContext DecryptInit(int Algorithm, int Mode, TElCustomCryptoKey Key, RDN Params = null, PF ProgressFunc = null, object ProgressData = null)
		{
			// RSA contexts get no cipher; that null FCipher is what later routes updates to
			// spooling and DecryptFinal to RSA.Decrypt.
			if (Algorithm == 29697)
				return CreateRSAContext(Algorithm, Key, Params);
			TElBuiltInSymmetricCrypto.MetaClass M = FindSymmetric(Algorithm);
			if (M == null)
				throw Unsupported();
			return CreateSymmetricContext((TElBuiltInSymmetricCrypto)M.@new(Algorithm, (TSBBuiltInSymmetricCryptoMode)Mode), Algorithm, Key, Params);
		}

		public override TElCustomCryptoContext DecryptInit(byte[] AlgOID, byte[] AlgParams, int Mode, TElCustomCryptoKey Key, RDN Params = null, PF ProgressFunc = null, object ProgressData = null)
		{
			TElBuiltInSymmetricCrypto.MetaClass M = FindSymmetric(AlgOID);
			if (M == null)
				return DecryptInit(SBUtils.__Global.GetAlgorithmByOID(AlgOID, true), Mode, Key, Params, ProgressFunc, ProgressData);
			return CreateSymmetricContext((TElBuiltInSymmetricCrypto)M.@new(AlgOID, (TSBBuiltInSymmetricCryptoMode)Mode), SBUtils.__Global.GetAlgorithmByOID(AlgOID, true), Key, Params);
		}

		/// <summary>
		/// Order matters: the context parses Params first so FPadding is known, and the key is set
		/// before InitializeDecryption so its IV seeds the chaining vector; initialising first
		/// would leave the vector all zero.
		/// </summary>
		private TElCustomCryptoContext CreateSymmetricContext(TElBuiltInSymmetricCrypto Cipher, int Algorithm, TElCustomCryptoKey Key, RDN Params)
		{
			TElBuiltInCryptoContext Result = new TElBuiltInCryptoContext(this, Algorithm, Params);
			Result.FCipher = Cipher;
			Cipher.KeyMaterial = Key;
			Cipher.Padding = (SBSymmetricCrypto.TSBSymmetricCipherPadding)Result.FPadding;
			Cipher.InitializeDecryption();
			return Result;
		}

		private TElCustomCryptoContext CreateRSAContext(int Algorithm, TElCustomCryptoKey Key, RDN Params)
		{
			// Only a TElBuiltInCryptoKey holding an RSA object is accepted.
			TElBuiltInCryptoKey K = Key as TElBuiltInCryptoKey;
			if (K == null || K.FRSA == null)
				throw new EElBuiltInCryptoProviderError("Invalid key material");
			TElBuiltInCryptoContext Result = new TElBuiltInCryptoContext(this, Algorithm, Params);
			Result.FKey = K;
			return Result;
		}

		public override TElCustomCryptoContext SignInit(int Algorithm, TElCustomCryptoKey Key, bool Detached, RDN Params = null, PF ProgressFunc = null, object ProgressData = null)
		{
			if (Algorithm != 29697)
				throw Unsupported();
			return CreateRSAContext(Algorithm, Key, Params);
		}

		public override void DecryptUpdate(TElCustomCryptoContext Context, byte[] InBuffer, int InStartIndex, int InSize, ref byte[] OutBuffer, int OutStartIndex, ref int OutSize, RDN Params = null, PF ProgressFunc = null, object ProgressData = null)
		{
			TElBuiltInCryptoContext C = (TElBuiltInCryptoContext)Context;
			if (C.FCipher == null)
			{
				SignUpdate(Context, InBuffer, InStartIndex, InSize, ref OutBuffer, OutStartIndex, ref OutSize);
				return;
			}
			// False with a null OutBuffer is a size query that leaves the needed size in OutSize;
			// false with a real buffer means that buffer was too small.
			if (!C.FCipher.Decrypt(InBuffer, InStartIndex, InSize, ref OutBuffer, OutStartIndex, ref OutSize) && OutBuffer != null)
				throw TooSmall();
		}

		// The RSA operations need the whole input, so updates only gather it.
		public override void SignUpdate(TElCustomCryptoContext Context, byte[] InBuffer, int InStartIndex, int InSize, ref byte[] OutBuffer, int OutStartIndex, ref int OutSize, RDN Params = null, PF ProgressFunc = null, object ProgressData = null)
		{
			// Input is spooled only when OutBuffer is non-null, so a call with a null OutBuffer
			// adds nothing; no output appears before the final call.
			if (OutBuffer != null)
				((TElBuiltInCryptoContext)Context).Spool(InBuffer, InStartIndex, InSize);
			OutSize = 0;
		}

		public override void DecryptFinal(TElCustomCryptoContext Context, ref byte[] Buffer, int StartIndex, ref int Size, RDN Params = null, PF ProgressFunc = null, object ProgressData = null)
		{
			TElBuiltInCryptoContext C = (TElBuiltInCryptoContext)Context;
			if (C.FCipher != null)
			{
				if (!C.FCipher.FinalizeDecryption(ref Buffer, StartIndex, ref Size) && Buffer != null)
					throw TooSmall();
				return;
			}
			if (Buffer == null)
			{
				// RSA size query: the modulus length in bytes, for example 256 for a 2048-bit key,
				// which bounds any plaintext.
				Size = C.FKey.FRSA.KeySize / 8;
				return;
			}
			// RSAHash throws for any hash code outside GetHashName's five, whichever padding
			// follows; OAEP is used only when the scheme matches SB_ALGSCHEME_OAEP.
			HashAlgorithmName Name = RSAHash(C);
			bool OAEP = SBUtils.__Global.CompareContent(C.FScheme, SBCryptoProv.__Global.SB_ALGSCHEME_OAEP);
			FinishRSA(C.FKey.FRSA.Decrypt(C.FSpool, OAEP ? RSAEncryptionPadding.CreateOaep(Name) : RSAEncryptionPadding.Pkcs1), ref Buffer, StartIndex, ref Size);
		}

		public override void SignFinal(TElCustomCryptoContext Context, ref byte[] Buffer, int StartIndex, ref int Size, RDN Params = null, PF ProgressFunc = null, object ProgressData = null)
		{
			TElBuiltInCryptoContext C = (TElBuiltInCryptoContext)Context;
			// A null Buffer asks for the size, which is the modulus length.
			if (Buffer == null)
			{
				Size = C.FKey.FRSA.KeySize / 8;
				return;
			}
			HashAlgorithmName Name = RSAHash(C);
			RSASignaturePadding Padding = SBUtils.__Global.CompareContent(C.FScheme, SBCryptoProv.__Global.SB_ALGSCHEME_PSS) ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1;
			// With FInputIsHash the spool must already be a digest of the chosen hash, such as 32
			// bytes for SHA256, and is signed as it is; otherwise SignData hashes the spool first.
			FinishRSA(C.FInputIsHash ? C.FKey.FRSA.SignHash(C.FSpool, Name, Padding) : C.FKey.FRSA.SignData(C.FSpool, Name, Padding), ref Buffer, StartIndex, ref Size);
		}

		/// <summary>
		/// Hashes served only by BouncyCastle, such as 28935 for Sha224Digest, have no .NET name
		/// and are refused for RSA.
		/// </summary>
		private static HashAlgorithmName RSAHash(TElBuiltInCryptoContext C)
		{
			HashAlgorithmName Name;
			if (!GetHashName(C.FHashAlgorithm, out Name))
				throw new EElBuiltInCryptoProviderError(string.Format("Unsupported hash algorithm ({0})", C.FHashAlgorithm));
			return Name;
		}

		/// <summary>
		/// Size is the capacity in and the written length out; unlike a size query, a short buffer
		/// throws here. A 256-byte result with Size 200 throws; with Size 300 it copies 256 bytes
		/// and sets Size to 256.
		/// </summary>
		private static void FinishRSA(byte[] Output, ref byte[] Buffer, int StartIndex, ref int Size)
		{
			if (Size < Output.Length)
				throw TooSmall();
			SBUtils.__Global.Move(Output, 0, Buffer, StartIndex, Output.Length);
			Size = Output.Length;
		}

		public override TElCustomCryptoContext HashInit(int Algorithm, TElCustomCryptoKey Key, RDN Params = null, PF ProgressFunc = null, object ProgressData = null)
		{
			if (!IsHashSupported(Algorithm))
				throw Unsupported();
			TElBuiltInCryptoContext Result = new TElBuiltInCryptoContext(this, Algorithm, Params);
			bool MAC = SBUtils.__Global.IsMACAlgorithm(Algorithm);
			// A null key or key value gives an empty HMAC key; plain hashes ignore it.
			byte[] MACKey = ((Key != null) ? Key.Value : null) ?? SBUtils.__Global.EmptyBuffer;
			HashAlgorithmName Name;
			// A .NET-named hash becomes an IncrementalHash, an HMAC one for MAC codes; otherwise
			// BouncyCastle supplies an HMac over the digest for MACs or the bare digest.
			// HashUpdate and HashFinal test FHash for these types in turn.
			if (GetHashName(HashOf(Algorithm), out Name))
				Result.FHash = MAC ? IncrementalHash.CreateHMAC(Name, MACKey) : IncrementalHash.CreateHash(Name);
			else if (MAC)
			{
				HMac M = new HMac(CreateDigest(HashOf(Algorithm)));
				M.Init(new KeyParameter(MACKey));
				Result.FHash = M;
			}
			else
				Result.FHash = CreateDigest(Algorithm);
			return Result;
		}

		public override void HashUpdate(TElCustomCryptoContext Context, byte[] Buffer, int StartIndex, int Size, RDN Params = null, PF ProgressFunc = null, object ProgressData = null)
		{
			object H = ((TElBuiltInCryptoContext)Context).FHash;
			if (H is IncrementalHash)
				(H as IncrementalHash).AppendData(Buffer, StartIndex, Size);
			else if (H is IMac)
				(H as IMac).BlockUpdate(Buffer, StartIndex, Size);
			else
				(H as IDigest).BlockUpdate(Buffer, StartIndex, Size);
		}

		public override byte[] HashFinal(TElCustomCryptoContext Context, RDN Params = null, PF ProgressFunc = null, object ProgressData = null)
		{
			object H = ((TElBuiltInCryptoContext)Context).FHash;
			if (H is IncrementalHash)
				return (H as IncrementalHash).GetHashAndReset();
			byte[] Result;
			if (H is IMac)
			{
				// HMac reports the size of the digest under it, for example 20 bytes over
				// RipeMD160.
				Result = new byte[(H as IMac).GetMacSize()];
				(H as IMac).DoFinal(Result, 0);
			}
			else
			{
				Result = new byte[(H as IDigest).GetDigestSize()];
				(H as IDigest).DoFinal(Result, 0);
			}
			return Result;
		}

		public override void ReleaseCryptoContext(ref TElCustomCryptoContext Context)
		{
			object Obj = Context;
			SBUtils.__Global.FreeAndNil(ref Obj);
			Context = null;
		}
	}
}
