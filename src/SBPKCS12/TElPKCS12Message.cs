/*
 * Reads and writes PFX data for the certificates in a memory certificate storage. LoadFromBuffer
 * has ReadBags verify the MAC and decrypt all certificate and shrouded key bags with Password,
 * then loads each certificate into the storage with the key whose localKeyId matches. SaveToBuffer
 * maps the two PBE algorithm numbers to OIDs and has WritePFX build the PFX, turning keys into
 * PKCS#8 through GetPrivateKeyInfo. Password, Iterations and the algorithms are read at each call,
 * so they must be set before loading or saving.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Oiw;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using SBX509;
using AlgorithmIdentifier = Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier;
using ContentInfo = Org.BouncyCastle.Asn1.Pkcs.ContentInfo;

namespace SBPKCS12
{
	/// <summary>
	/// A PFX (PKCS#12, RFC 7292) holding certificates and their private keys. Reading sits on
	/// .NET; writing uses BouncyCastle for the PKCS#12 PBE ciphers (.NET has no RC2/RC4 ones) so
	/// the algorithms and iteration count given are honoured.
	/// </summary>
	public class TElPKCS12Message : IDisposable
	{
		/// <summary>
		/// Shared by key encryption, certificate safe encryption and the MAC key derivation.
		/// </summary>
		protected internal int FIterations = 2048;
		/// <summary>
		/// Mapped to an OID only when saving; a number GetOIDByPBEAlgorithm does not know makes
		/// SaveToBuffer fail with the unknown-algorithm code.
		/// </summary>
		protected internal int FKeyEncryptionAlgorithm = 29187;
		protected internal int FCertEncryptionAlgorithm = 29189;
		/// <summary>
		/// One password for the MAC and for every encryption, both on load and on save.
		/// </summary>
		protected internal string FPassword = "";
		protected internal SBCustomCertStorage.TElMemoryCertStorage FCertificates;

		public TElPKCS12Message()
		{
			FCertificates = new SBCustomCertStorage.TElMemoryCertStorage(null);
		}

		public virtual void Dispose()
		{
			FCertificates.Dispose();
		}

		public int LoadFromBuffer(byte[] Buffer)
		{
			// Parallel lists: Certs[i] goes with CertIds[i], and Keys[j] with KeyIds[j].
			List<byte[]> Certs = new List<byte[]>(), CertIds = new List<byte[]>(), Keys = new List<byte[]>(), KeyIds = new List<byte[]>();
			int Result = ReadBags(Buffer, Certs, CertIds, Keys, KeyIds);
			if (Result != 0)
				return Result;
			for (int i = 0; i < Certs.Count; i++)
			{
				TElX509Certificate Cert = new TElX509Certificate((SBUtils.TSBComponentBase)null);
				FCertificates.FList.Add(Cert);
				Cert.LoadFromBuffer(Certs[i]);
				// Takes the first key with an equal id. A certificate without a localKeyId gets
				// the empty buffer and so can match a key that also lacks one.
				int KeyIndex = KeyIds.FindIndex(Id => SBUtils.__Global.CompareContent(Id, CertIds[i]));
				if (KeyIndex >= 0)
					Cert.LoadKeyFromBuffer(Keys[KeyIndex]);
			}
			// Returns 0 even when the PFX held no certificates. Exceptions from loading a
			// certificate or key are not caught here.
			return 0;
		}

		/// <summary>
		/// Decrypts the certificates and keys of the PFX, each with its localKeyId; the keys in the
		/// form LoadKeyFromBuffer reads.
		/// </summary>
		protected internal int ReadBags(byte[] Buffer, List<byte[]> Certs, List<byte[]> CertIds, List<byte[]> Keys, List<byte[]> KeyIds)
		{
			Pkcs12Info Info;
			try
			{
				// skipCopy is true, so Info reads Buffer in place, and the consumed length is
				// discarded, so trailing bytes are ignored.
				Info = Pkcs12Info.Decode(Buffer, out _, true);
			}
			catch (Exception)
			{
				return __Global.SB_PKCS12_ERROR_INVALID_ASN_DATA;
			}
			// The MAC is checked only in password integrity mode; other modes skip it.
			if ((Info.IntegrityMode == Pkcs12IntegrityMode.Password) && !Info.VerifyMac(FPassword))
				return __Global.SB_PKCS12_ERROR_INVALID_PASSWORD;
			try
			{
				foreach (Pkcs12SafeContents Safe in Info.AuthenticatedSafe)
				{
					// Each password-encrypted safe is decrypted in place with the same password
					// before its bags are read.
					if (Safe.ConfidentialityMode == Pkcs12ConfidentialityMode.Password)
						Safe.Decrypt(FPassword);
					foreach (Pkcs12SafeBag Bag in Safe.GetBags())
					{
						// Only X.509 certificate bags and shrouded key bags are taken; other bag
						// kinds are skipped.
						if ((Bag is Pkcs12CertBag) && (Bag as Pkcs12CertBag).IsX509Certificate)
						{
							Certs.Add((Bag as Pkcs12CertBag).GetCertificate().RawData);
							CertIds.Add(GetLocalKeyId(Bag));
						}
						else if (Bag is Pkcs12ShroudedKeyBag)
						{
							Keys.Add(ReadPrivateKey(Pkcs8PrivateKeyInfo.DecryptAndDecode(FPassword, (Bag as Pkcs12ShroudedKeyBag).EncryptedPkcs8PrivateKey, out _)));
							KeyIds.Add(GetLocalKeyId(Bag));
						}
					}
				}
			}
			catch (CryptographicException)
			{
				// A wrong key password or other crypto failure after the MAC check is reported as
				// invalid data.
				return __Global.SB_PKCS12_ERROR_INVALID_DATA;
			}
			return 0;
		}

		// PKCS#8 keeps the EC curve and the DSA p, q and g in the algorithm parameters; the
		// certificate reads the ECPrivateKey with its curve, the DSA SEQUENCE {0, p, q, g, y, x}
		// and PKCS#1.
		private static byte[] ReadPrivateKey(Pkcs8PrivateKeyInfo Info)
		{
			if (Info.AlgorithmId.Value == X9ObjectIdentifiers.IdECPublicKey.Id)
				using (ECDsa Key = ECDsa.Create())
				{
					// ExportECPrivateKey writes the curve into the ECPrivateKey's parameters.
					Key.ImportPkcs8PrivateKey(Info.Encode(), out _);
					return Key.ExportECPrivateKey();
				}
			if (Info.AlgorithmId.Value == X9ObjectIdentifiers.IdDsa.Id)
				using (DSA Key = DSA.Create())
				{
					Key.ImportPkcs8PrivateKey(Info.Encode(), out _);
					DSAParameters P = Key.ExportParameters(true);
					// The one-byte zero buffer is the first of the six integers, ahead of p, q, g,
					// y and x.
					return SBPublicKeyCrypto.TElPublicKeyMaterial.WriteIntegers(new byte[1], P.P, P.Q, P.G, P.Y, P.X);
				}
			using (RSA Key = RSA.Create())
			{
				// Any other algorithm is imported as RSA; a non-RSA key throws a
				// CryptographicException, which ReadBags reports as invalid data.
				Key.ImportPkcs8PrivateKey(Info.Encode(), out _);
				return Key.ExportRSAPrivateKey();
			}
		}

		/// <summary>
		/// Writes a PFX v3: an encrypted safe of certificate bags, a safe of shrouded key bags for
		/// the certificates that have a key, localKeyId linking the two, and an HMAC-SHA1 MAC.
		/// </summary>
		public int SaveToBuffer(ref byte[] Buffer, ref int Size)
		{
			if (FCertificates.Count == 0)
				return __Global.SB_PKCS12_ERROR_NO_CERTIFICATES;
			byte[] KeyAlgorithm = SBUtils.__Global.GetOIDByPBEAlgorithm(FKeyEncryptionAlgorithm);
			byte[] CertAlgorithm = SBUtils.__Global.GetOIDByPBEAlgorithm(FCertEncryptionAlgorithm);
			// An empty OID means the algorithm number is unknown.
			if ((KeyAlgorithm.Length == 0) || (CertAlgorithm.Length == 0))
				return __Global.SB_PKCS12_ERROR_UNKNOWN_PBE_ALGORITHM;
			byte[] Result;
			try
			{
				Result = WritePFX(DerObjectIdentifier.FromContents(KeyAlgorithm), DerObjectIdentifier.FromContents(CertAlgorithm));
			}
			catch (Exception)
			{
				// Any failure while building the PFX, such as a key that cannot be converted,
				// gives the internal error code.
				return __Global.SB_PKCS12_ERROR_INTERNAL_ERROR;
			}
			// Same buffer protocol as the writers above: on a short buffer only Size is set, to
			// the length needed.
			if ((Buffer == null) || (Size < Result.Length) || (Buffer.Length < Result.Length))
			{
				Size = Result.Length;
				return __Global.SB_PKCS12_ERROR_BUFFER_TOO_SMALL;
			}
			SBUtils.__Global.Move(Result, 0, Buffer, 0, Result.Length);
			Size = Result.Length;
			return 0;
		}

		private byte[] WritePFX(DerObjectIdentifier KeyAlgorithm, DerObjectIdentifier CertAlgorithm)
		{
			// A null password is treated as empty.
			char[] Password = (FPassword ?? "").ToCharArray();
			SecureRandom Random = new SecureRandom();
			Asn1EncodableVector CertBags = new Asn1EncodableVector(), KeyBags = new Asn1EncodableVector();
			for (int i = 0; i < FCertificates.Count; i++)
			{
				TElX509Certificate Cert = FCertificates[i];
				byte[] Der;
				Cert.SaveToBuffer(out Der);
				// localKeyId is the 20-byte SHA-1 of the certificate DER; the same attribute set
				// goes on the key bag, which is how loading pairs them.
				DerSet Attributes = new DerSet(new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtLocalKeyID,
					new DerSet(new DerOctetString(SBUtils.__Global.DigestToBinary160(SBSHA.__Global.HashSHA1(Der))))));
				CertBags.Add(new SafeBag(PkcsObjectIdentifiers.CertBag, new CertBag(PkcsObjectIdentifiers.X509Certificate, new DerOctetString(Der)), Attributes));
				if (Cert.PrivateKeyExists)
				{
					// Each key gets its own 8-byte salt.
					EncryptedPrivateKeyInfo KeyInfo = EncryptedPrivateKeyInfoFactory.CreateEncryptedPrivateKeyInfo(KeyAlgorithm, Password,
						SecureRandom.GetNextBytes(Random, 8), FIterations, PrivateKeyFactory.CreateKey(GetPrivateKeyInfo(Cert)));
					KeyBags.Add(new SafeBag(PkcsObjectIdentifiers.Pkcs8ShroudedKeyBag, KeyInfo, Attributes));
				}
			}

			// The salt and iterations go both into the cipher setup and into the
			// AlgorithmIdentifier, so a reader derives the same key.
			Asn1Encodable PBEParams = PbeUtilities.GenerateAlgorithmParameters(CertAlgorithm, SecureRandom.GetNextBytes(Random, 8), FIterations);
			IBufferedCipher Cipher = (IBufferedCipher)PbeUtilities.CreateEngine(CertAlgorithm);
			Cipher.Init(true, PbeUtilities.GenerateCipherParameters(CertAlgorithm, Password, PBEParams));
			byte[] CertSafe = Cipher.DoFinal(new DerSequence(CertBags).GetEncoded(Asn1Encodable.Der));
			EncryptedData CertData = new EncryptedData(PkcsObjectIdentifiers.Data, new AlgorithmIdentifier(CertAlgorithm, PBEParams), new BerOctetString(CertSafe));
			// The encrypted certificate safe comes first, then the key bags in a plain Data safe;
			// the keys themselves are shrouded. With no keys, the second safe is an empty
			// SEQUENCE.
			byte[] AuthSafe = new AuthenticatedSafe(new ContentInfo[] {
				new ContentInfo(PkcsObjectIdentifiers.EncryptedData, CertData.ToAsn1Object()),
				new ContentInfo(PkcsObjectIdentifiers.Data, new DerOctetString(new DerSequence(KeyBags).GetEncoded(Asn1Encodable.Der))) }).GetEncoded(Asn1Encodable.Der);

			byte[] MacSalt = SecureRandom.GetNextBytes(Random, 20);
			Pkcs12ParametersGenerator Generator = new Pkcs12ParametersGenerator(new Sha1Digest());
			Generator.Init(PbeParametersGenerator.Pkcs12PasswordToBytes(Password), MacSalt, FIterations);
			HMac Mac = new HMac(new Sha1Digest());
			// The PKCS#12 KDF derives a 160-bit key, matching HMAC-SHA1.
			Mac.Init(Generator.GenerateDerivedMacParameters(160));
			Mac.BlockUpdate(AuthSafe, 0, AuthSafe.Length);
			byte[] MacValue = new byte[Mac.GetMacSize()];
			Mac.DoFinal(MacValue, 0);
			// MacData records SHA-1, the salt and the iterations so a reader can re-derive the MAC
			// key.
			MacData MacData = new MacData(new DigestInfo(new AlgorithmIdentifier(OiwObjectIdentifiers.IdSha1, DerNull.Instance), MacValue), MacSalt, FIterations);
			// The MAC covers exactly the AuthSafe bytes placed in this Data content.
			return new Pfx(new ContentInfo(PkcsObjectIdentifiers.Data, new DerOctetString(AuthSafe)), MacData).GetEncoded(Asn1Encodable.Der);
		}

		private static byte[] GetLocalKeyId(Pkcs12SafeBag Bag)
		{
			foreach (CryptographicAttributeObject Attribute in Bag.Attributes)
				foreach (AsnEncodedData Value in Attribute.Values)
					if (Value is Pkcs9LocalKeyId)
						return (Value as Pkcs9LocalKeyId).KeyId.ToArray();
			// Bags without the attribute yield the empty buffer.
			return SBUtils.__Global.EmptyBuffer;
		}

		/// <summary>
		/// The certificate's private key (PKCS#1 RSA, DSA SEQUENCE {0, p, q, g, y, x}, or
		/// ECPrivateKey with its curve) as a PKCS#8 PrivateKeyInfo.
		/// </summary>
		internal static PrivateKeyInfo GetPrivateKeyInfo(TElX509Certificate Cert)
		{
			byte[] Key;
			Cert.SaveKeyToBuffer(out Key);
			if (Cert.PublicKeyAlgorithm == 4)
			{
				// Reads the six-integer DSA SEQUENCE: Seq[1], Seq[2] and Seq[3] give p, q and g
				// for the parameters, and Seq[5], x, becomes the private key.
				Asn1Sequence Seq = Asn1Sequence.GetInstance(Key);
				return new PrivateKeyInfo(new AlgorithmIdentifier(X9ObjectIdentifiers.IdDsa,
					new DsaParameter(DerInteger.GetInstance(Seq[1]).Value, DerInteger.GetInstance(Seq[2]).Value, DerInteger.GetInstance(Seq[3]).Value)), Seq[5]);
			}
			if (Cert.PublicKeyAlgorithm == 21)
			{
				ECPrivateKeyStructure EC = ECPrivateKeyStructure.GetInstance(Key);
				// The curve comes from the ECPrivateKey's own parameters field.
				return new PrivateKeyInfo(new AlgorithmIdentifier(X9ObjectIdentifiers.IdECPublicKey, EC.GetParameters()), EC);
			}
			// Any other algorithm value is read as a PKCS#1 RSA key.
			return new PrivateKeyInfo(new AlgorithmIdentifier(PkcsObjectIdentifiers.RsaEncryption, DerNull.Instance), RsaPrivateKeyStructure.GetInstance(Key));
		}

		public int Iterations
		{
			get { return FIterations; }
			set { FIterations = value; }
		}

		public int KeyEncryptionAlgorithm
		{
			get { return FKeyEncryptionAlgorithm; }
			set { FKeyEncryptionAlgorithm = value; }
		}

		public int CertEncryptionAlgorithm
		{
			get { return FCertEncryptionAlgorithm; }
			set { FCertEncryptionAlgorithm = value; }
		}

		public string Password
		{
			get { return FPassword; }
			set { FPassword = value; }
		}

		/// <summary>
		/// Read-only: the storage object is fixed, and callers add or remove certificates within
		/// it.
		/// </summary>
		public SBCustomCertStorage.TElMemoryCertStorage Certificates
		{
			get { return FCertificates; }
		}
	}
}
