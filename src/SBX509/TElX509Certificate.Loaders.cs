/*
 * Loads certificates and private keys into this TElX509Certificate from byte buffers and streams:
 * a PKCS#7 signed-data bundle, Microsoft key blobs, PVK files and a PKCS#15 structure. The buffer
 * methods copy the requested slice, undo Base64 (plain or Unicode) when it is detected, parse the
 * container, and then either clone a found certificate into this instance or pass the recovered
 * key bytes to LoadKeyFromBuffer. Each stream method reads a clamped byte count from the current
 * position and forwards it to the matching buffer method. The integer-returning loaders report 0
 * on success. The PKCS#15 loader throws EElX509Error instead, and it only works once FKeyMaterial
 * already holds RSA key material with a public modulus and exponent.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using SBASN1Tree;
using SBCustomCertStorage;
using SBPKCS7;
using SBPublicKeyCrypto;
using SBRC4;
using SBUtils;
using static SBUtils.__Global;
using static SBPEM.__Global;
using static SBConstants.__Global;
using static SBASN1Tree.__Global;
using static SBASN1.__Global;

namespace SBX509
{
	public partial class TElX509Certificate : TSBControlBase {
		/// <summary>
		/// Decodes Base64 if present and parses the bytes as PKCS#7. A certificate is cloned into
		/// this only when the parse yields 0 and at least one certificate is present. Otherwise the
		/// parser's error code is returned, or 20488 when the parse succeeded but nothing was
		/// cloned.
		/// </summary>
		public int LoadFromBufferSPC(byte[] Buffer, int StartIndex, int Count) {
			TElPKCS7Message Msg;
			byte[] F = null, Data = null;
			int L, i, Result;
			bool B;
			object Obj;

			L = Count;
			// A copy is made only for a real sub-range. When StartIndex is 0 and Count covers the
			// whole buffer, F is the caller's array itself.
			if (StartIndex != 0 || Count < (Buffer == null ? 0 : (int)(Buffer.Length))) {
				SetLength(ref F, Count);
				Move(Buffer, StartIndex, F, 0, Count);
			} else {
				F = Buffer;
			}

			if (IsBase64UnicodeSequence(F)) {
				SetLength(ref Data, L);
				Base64UnicodeDecode(F, ref Data, ref L);
			} else if (IsBase64Sequence(F)) {
				SetLength(ref Data, L);
				Base64Decode(F, ref Data, ref L);
			} else
				Data = F;

			// After a decode, L holds the decoded byte count, so Data is cut to it. For raw input
			// L is still Count.
			SetLength(ref Data, L);
			Msg = new TElPKCS7Message();
			try {
				Result = Msg.LoadFromBuffer(Data);
				// Mapping 0 to 20488 lets the test below cover a successful parse, and leaves 0 to
				// mean only that a certificate was cloned.
				if (Result == 0)
					Result = 20488;

				if (Result == 20488 && Msg.SignedData.Certificates != null && Msg.SignedData.Certificates.Count >= 1) {
					if (Msg.SignedData.Certificates.Count > 1) {
						TElCertificateLookup Lp;

						Lp = new TElCertificateLookup(null);
						Lp.Criteria = 1;
						Lp.Options = 0x01 | 0x02;
						for (i = 0; i <= Msg.SignedData.Certificates.Count - 1; i++) {
							Lp.IssuerRDN.Assign(Msg.SignedData.Certificates[i].SubjectRDN);
							B = Msg.SignedData.Certificates.FindFirst(Lp) != -1;
							if (!B) {
								Msg.SignedData.Certificates[i].Clone(this, false);
								Result = 0;
								break;
							}
						}
					} else {
						Msg.SignedData.Certificates[0].Clone(this, false);
						Result = 0;
					}
				}
			} finally {
				// The message is freed even when parsing throws. A certificate that was cloned has
				// already been copied into this.
				Obj = Msg;
				FreeAndNil(ref Obj);
				Msg = Obj as TElPKCS7Message;
			}
			return Result;
		}

		/// <summary>
		/// Passes the whole buffer; a null buffer gives a count of 0.
		/// </summary>
		public int LoadKeyFromBufferMS(byte[] Buffer) {
			return LoadKeyFromBufferMS(Buffer, 0, Buffer == null ? 0 : (int)(Buffer.Length));
		}

		/// <summary>
		/// Always copies the slice, then parses it as a Microsoft key blob in two passes. The
		/// parser's result is returned, and it decides whether the converted key is loaded.
		/// LoadKeyFromBuffer's own outcome does not change the return value.
		/// </summary>
		public int LoadKeyFromBufferMS(byte[] Buffer, int StartIndex, int Count) {
			int Size, Sz, Result;
			byte[] F = null, S = null;

			SetLength(ref F, Count);
			Move(Buffer, StartIndex, F, 0, Count);
			Size = 0;
			// This first call only measures. Size comes back as the size S needs before the real
			// parse.
			SBMSKeyBlob.__Global.ParseMSKeyBlob(F, ref S, ref Size, out Sz);
			SetLength(ref S, Size);
			Result = SBMSKeyBlob.__Global.ParseMSKeyBlob(F, ref S, ref Size, out Sz);
			// Cuts S to the size reported by the real parse.
			SetLength(ref S, Size);
			if (Result == 0)
				LoadKeyFromBuffer(S);
			return Result;
		}

		public int LoadKeyFromBufferNET(byte[] Buffer, string Password) {
			return LoadKeyFromBufferNET(Buffer, 0, Buffer == null ? 0 : (int)(Buffer.Length), Password);
		}

		public int LoadKeyFromBufferNET(byte[] Buffer, int StartIndex, int Count, string Password) {
			// Method is not supported now
			return -1;
		}

		public int LoadKeyFromBufferPVK(byte[] Buffer, string Password) {
			return LoadKeyFromBufferPVK(Buffer, 0, Buffer == null ? 0 : (int)(Buffer.Length), Password);

		}

		/// <summary>
		/// Reads a PVK file. If the input is Base64, the decoded bytes are fed back through this
		/// method. Otherwise the header is checked, the key blob is rebuilt in K (decrypting it
		/// with RC4 when the header asks for it), K is converted with ParseMSKeyBlob and loaded.
		/// Structural problems return 20481 and a wrong password returns 20482.
		/// </summary>
		public int LoadKeyFromBufferPVK(byte[] Buffer, int StartIndex, int Count, string Password) {
			TPVKHeader Header;
			byte[] Salt = null, Buf, F = null;
			TRC4Context Context = default(TRC4Context);
			int Offs;
			byte[] K = null, Key = null;
			int KL, KeylenBits;
			int Result;

			byte[] PVKData = null;
			int bufferLen;

			// The unsafe block is needed only for sizeof(TPVKHeader) on the struct.
			unsafe {
				if (StartIndex != 0 || Count < (Buffer == null ? 0 : (int)(Buffer.Length))) {
					SetLength(ref PVKData, Count);
					Move(Buffer, StartIndex, PVKData, 0, Count);
				} else {
					PVKData = Buffer;
				}

				bufferLen = Count;
				if (IsBase64UnicodeSequence(PVKData)) {
					SetLength(ref F, Count);
					Base64UnicodeDecode(PVKData, ref F, ref Count);
				} else if (IsBase64Sequence(PVKData)) {
					SetLength(ref F, Count);
					Base64Decode(PVKData, ref F, ref Count);
				} else
					F = PVKData;

				SetLength(ref F, Count);
				// F differs from PVKData only after a decode, and Count was updated by that
				// decode. The decoded bytes go back through the whole-buffer overload so they are
				// parsed as raw PVK.
				if (F != PVKData) {
					Result = LoadKeyFromBufferPVK(F, Password);
					return Result;
				} else {
					Result = 20481;
					if (bufferLen < sizeof(TPVKHeader))
						return Result;

					// The six header fields are read as consecutive 32-bit values at offsets 0 to
					// 20, in BitConverter's machine byte order.
					Header.magic = (uint) BitConverter.ToInt32(PVKData, 0);

					Header.reserved = (uint) BitConverter.ToInt32(PVKData, 4);

					Header.keytype = (uint) BitConverter.ToInt32(PVKData, 8);

					Header.encrypted = (uint) BitConverter.ToInt32(PVKData, 12);

					Header.saltlen = (uint) BitConverter.ToInt32(PVKData, 16);

					Header.keylen = (uint) BitConverter.ToInt32(PVKData, 20);


					// Only these header values are accepted: the fixed magic value, reserved 0,
					// keytype 1 or 2, encrypted flag 0 or 1, and salt length 0 or 16.
					if (Header.magic != 0xB0B5F11E || Header.reserved != 0 || (Header.keytype != 1 && Header.keytype != 2) || (Header.encrypted != 0 && Header.encrypted != 1) || (Header.saltlen != 0 && Header.saltlen != 16)) return Result;

					// The length must match exactly. With a 16-byte salt and keylen 596, the input
					// must be sizeof(TPVKHeader)+16+596 bytes, and any trailing byte causes a
					// rejection.
					if (bufferLen != sizeof(TPVKHeader) + (int) Header.saltlen + (int) Header.keylen) return Result;

					SetLength(ref K, (int) Header.keylen);
					// The first 8 bytes of the key blob are always copied in clear, so a shorter
					// blob is rejected.
					if (Header.keylen < 8)
						return Result;

					Offs = sizeof(TPVKHeader) + (int) Header.saltlen;
					// From here on, bufferLen counts the bytes that remain after Offs.
					bufferLen -= sizeof(TPVKHeader) + (int) Header.saltlen;
					Move(PVKData, Offs, K, 0, 8);
					Offs += 8;
					bufferLen -= 8;
					// Decryption runs only when the encrypted flag is set and a 16-byte salt is
					// present. An encrypted flag with salt length 0 falls to the else branch, and
					// the bytes are copied as they are.
					if (Header.encrypted == 1 && Header.saltlen == 16) {
						SetLength(ref Salt, 16);
						Move(PVKData, sizeof(TPVKHeader), Salt, 0, Salt.Length);
						// PVK_CheckKey needs 4 bytes at Offs to test the derived key.
						if (bufferLen < 4)
							return Result;

						// Two key derivations are tried, with the last flag false and then true.
						// The error 20482 is returned only when neither passes PVK_CheckKey.
						Buf = __Global.PVK_DeriveKey(BytesOfString(Password), Salt, false);
						if (!__Global.PVK_CheckKey(Buf, PVKData, Offs, ref K, 8, ref Context)) {
							Buf = __Global.PVK_DeriveKey(BytesOfString(Password), Salt, true);
							if (!__Global.PVK_CheckKey(Buf, PVKData, Offs, ref K, 8, ref Context)) {
								Result = 20482;
								return Result;
							}
						}

						// The 4 bytes used by the check are skipped. The rest is decrypted with
						// the RC4 context left by the successful check and placed in K from offset
						// 12, which matches the 8 clear bytes plus the 4 skipped bytes.
						Offs += 4;
						bufferLen -= 4;
						SetLength(ref F, bufferLen);
						Move(PVKData, Offs, F, 0, bufferLen);
						SBRC4.__Global.Decrypt(ref Context, F, ref F, (uint) bufferLen);
						Move(F, 0, K, 12, bufferLen);
					} else {
						// For an unencrypted key, the remaining keylen-8 bytes follow the first 8
						// unchanged.
						Move(PVKData, Offs, K, 8, K.Length - 8);
					}

					KL = 0;
					// This uses the same measure-then-parse pattern as LoadKeyFromBufferMS.
					SBMSKeyBlob.__Global.ParseMSKeyBlob(K, ref Key, ref KL, out KeylenBits);
					SetLength(ref Key, KL);
					Result = SBMSKeyBlob.__Global.ParseMSKeyBlob(K, ref Key, ref KL, out KeylenBits);
					if (Result != 0)
						return Result;

					SetLength(ref Key, KL);
					LoadKeyFromBuffer(Key);
					// The blob parsed, but if the loaded material does not report SecretKey, the
					// result becomes 20481.
					if (!FKeyMaterial.SecretKey)
						Result = 20481;

					return Result;
				}
			}
		}

		/// <summary>
		/// Walks a fixed PKCS#15 layout and checks every tag. It then derives a 3DES key with
		/// PBKDF2 from the password, unwraps the content-encryption key, decrypts the content into
		/// RSA private fields, and re-encodes them with the existing public modulus and exponent.
		/// Any mismatch throws EElX509Error.
		/// </summary>
		public void LoadKeyFromBufferPKCS15(byte[] Buffer, string Password) {
			TElASN1ConstrainedTag Root, Tag;
			int i, t = 0;
			bool B;
			object Obj;
			byte[] Pass = null, Salt = null, Nn = null, Un = null, Vn = null, Key = null, Iv = null, RSAPrivateKeyInfo = null, OctetStr = null, Content = null, Tmp = null, Unwrapped = null;

			SetLength(ref Nn, 0);
			SetLength(ref OctetStr, 0);
			SetLength(ref Salt, 0);
			SetLength(ref Iv, 0);
			SetLength(ref Vn, 0);
			// Only private fields come from the file, so the public half must already be loaded as
			// RSA key material.
			if (FKeyMaterial == null || !(FKeyMaterial is TElRSAKeyMaterial))
				throw new EElX509Error("Invalid key material");

			Root = new TElASN1ConstrainedTag();
			try {
				if (!Root.LoadFromBuffer(Buffer))
					throw new EElX509Error("Invalid PKCS#15 ASN.1 data");

				// 161..163 are the constructed context-specific tags [1]..[3], 128 the primitive [0].
				if (Root.Count != 1 || !Root.GetField(0).CheckType(SB_ASN1_SEQUENCE, true))
					throw new EElX509Error("Invalid PKCS#15 ASN.1 data");

				Tag = (TElASN1ConstrainedTag) Root.GetField(0);
				if (Tag.Count != 2 || !Tag.GetField(0).CheckType(SB_ASN1_OID, false) || !CompareContent(SB_OID_PKCS15, ((TElASN1SimpleTag) Tag.GetField(0)).Content) || !Tag.GetField(1).CheckType(SB_ASN1_A0, true))
					throw new EElX509Error("Invalid PKCS#15 ASN.1 data");

				Tag = (TElASN1ConstrainedTag) Tag.GetField(1);
				if (Tag.Count != 1 || !Tag.GetField(0).CheckType(SB_ASN1_SEQUENCE, true))
					throw new EElX509Error("Invalid PKCS#15 ASN.1 data");

				Tag = (TElASN1ConstrainedTag) Tag.GetField(0);
				if (Tag.Count < 2 || !Tag.GetField(0).CheckType(SB_ASN1_INTEGER, false))
					throw new EElX509Error("Invalid PKCS#15 ASN.1 data");

				if (!Tag.GetField(1).CheckType(SB_ASN1_SEQUENCE, true))
					throw new EElX509Error("Invalid PKCS#15 ASN.1 data");

				Tag = (TElASN1ConstrainedTag) Tag.GetField(1);
				B = false;
				// Inside the [0] container, the first [0] child is taken; any other children are
				// skipped.
				for (i = 0; i <= Tag.Count - 1; i++) {
					if (Tag.GetField(i).CheckType(SB_ASN1_A0, true)) {
						Tag = (TElASN1ConstrainedTag) Tag.GetField(i);
						B = true;
						break;
					}
				}

				if (!B)
					throw new EElX509Error("Private key not found");

				B = false;
				for (i = 0; i <= Tag.Count - 1; i++) {
					if (Tag.GetField(i).CheckType(SB_ASN1_A0, true)) {
						Tag = (TElASN1ConstrainedTag) Tag.GetField(i);
						B = true;
						break;
					}
				}
				if (!B)
					throw new EElX509Error("Invalid PKCS#15 ASN.1 data");

				if (Tag.Count < 1 || !Tag.GetField(0).CheckType(SB_ASN1_SEQUENCE, true))
					throw new EElX509Error("Invalid PKCS#15 ASN.1 data");

				Tag = (TElASN1ConstrainedTag) Tag.GetField(0);
				B = false;
				for (i = 0; i <= Tag.Count - 1; i++) {
					if (Tag.GetField(i).CheckType(161, true)) {
						Tag = (TElASN1ConstrainedTag) Tag.GetField(i);
						B = true;
						break;
					}
				}

				if (!B)
					throw new EElX509Error("Invalid PKCS#15 ASN.1 data");

				if (Tag.Count < 1 || !Tag.GetField(0).CheckType(SB_ASN1_SEQUENCE, true))
					throw new EElX509Error("Invalid PKCS#15 ASN.1 data");

				Tag = (TElASN1ConstrainedTag) Tag.GetField(0);
				B = false;
				for (i = 0; i <= Tag.Count - 1; i++) {
					if (Tag.GetField(i).CheckType(162, true)) {
						Tag = (TElASN1ConstrainedTag) Tag.GetField(i);
						B = true;
						break;
					}
				}
				if (!B)
					throw new EElX509Error("Invalid PKCS#15 ASN.1 data");

				// In the [2] element, the SET holds the key-wrapping recipe and the SEQUENCE holds
				// the encrypted content.
				if (Tag.Count < 3 || !Tag.GetField(0).CheckType(SB_ASN1_INTEGER, false) || !Tag.GetField(1).CheckType(SB_ASN1_SET, true) || !Tag.GetField(2).CheckType(SB_ASN1_SEQUENCE, true))
					throw new EElX509Error("Invalid PKCS#15 ASN.1 data");

				TElASN1ConstrainedTag SeqA, Seq;
				SeqA = (TElASN1ConstrainedTag) Tag.GetField(1);
				Seq = (TElASN1ConstrainedTag) Tag.GetField(2);
				if (!SeqA.GetField(0).CheckType(163, true))
					throw new EElX509Error("Invalid PKCS#15 ASN.1 data");

				SeqA = (TElASN1ConstrainedTag) SeqA.GetField(0);
				if (SeqA.Count != 4)
					throw new EElX509Error("Invalid PKCS#15 ASN.1 data");

				// The four fields are a version INTEGER, the PBKDF2 parameters in [0], the
				// wrapping algorithm with its IV, and the wrapped key as an OCTET STRING.
				if (!SeqA.GetField(0).CheckType(SB_ASN1_INTEGER, false) || !SeqA.GetField(1).CheckType(SB_ASN1_A0, true) || !SeqA.GetField(2).CheckType(SB_ASN1_SEQUENCE, true) || !SeqA.GetField(3).CheckType(SB_ASN1_OCTETSTRING, false))
					throw new EElX509Error("Invalid PKCS#15 ASN.1 data");

				TElASN1ConstrainedTag SeqB, SeqC;
				SeqB = (TElASN1ConstrainedTag) SeqA.GetField(1);
				SeqC = (TElASN1ConstrainedTag) SeqA.GetField(2);
				Nn = ((TElASN1SimpleTag) SeqA.GetField(3)).Content;
				// The wrapped key must be at least 32 bytes and a multiple of the 8-byte 3DES
				// block, because the unwrap below works on whole blocks.
				if (Nn == null || Nn.Length < 32 || Nn.Length % 8 != 0)
					throw new EElX509Error("Invalid PKCS#15 ASN.1 data");

				if (SeqB.Count != 2 || !SeqB.GetField(0).CheckType(SB_ASN1_OID, false) || !CompareContent(((TElASN1SimpleTag) SeqB.GetField(0)).Content, SB_OID_PBKDF2) || !SeqB.GetField(1).CheckType(SB_ASN1_SEQUENCE, true))
					throw new EElX509Error("Invalid PKCS#15 ASN.1 data");

				SeqB = (TElASN1ConstrainedTag) SeqB.GetField(1);
				if (SeqB.Count != 2 || !SeqB.GetField(0).CheckType(SB_ASN1_OCTETSTRING, false) || !SeqB.GetField(1).CheckType(SB_ASN1_INTEGER, false))
					throw new EElX509Error("Invalid PKCS#15 ASN.1 data");

				Salt = ((TElASN1SimpleTag) SeqB.GetField(0)).Content;
				// Here t holds the PBKDF2 iteration count. It is reused later as a byte length.
				t = ASN1ReadInteger((TElASN1SimpleTag) SeqB.GetField(1));
				if (SeqC.Count != 2 || !SeqC.GetField(0).CheckType(SB_ASN1_OID, false) || !CompareContent(((TElASN1SimpleTag) SeqC.GetField(0)).Content, SB_OID_PWRI_KEK) || !SeqC.GetField(1).CheckType(SB_ASN1_SEQUENCE, true))
					throw new EElX509Error("Invalid PKCS#15 ASN.1 data");

				SeqC = (TElASN1ConstrainedTag) SeqC.GetField(1);
				if (SeqC.Count != 2 || !SeqC.GetField(0).CheckType(SB_ASN1_OID, false) || !CompareContent(((TElASN1SimpleTag) SeqC.GetField(0)).Content, SB_OID_DES_EDE3_CBC) || !SeqC.GetField(1).CheckType(SB_ASN1_OCTETSTRING, false))
					throw new EElX509Error("Invalid PKCS#15 ASN.1 data");

				Iv = ((TElASN1SimpleTag) SeqC.GetField(1)).Content;
				// The content part is the data OID, the content-encryption algorithm with its IV
				// Vn, and the ciphertext in a primitive [0].
				if (Seq.Count != 3 || !Seq.GetField(0).CheckType(SB_ASN1_OID, false) || !CompareContent(((TElASN1SimpleTag) Seq.GetField(0)).Content, SB_OID_DATA) || !Seq.GetField(1).CheckType(SB_ASN1_SEQUENCE, true) || !Seq.GetField(2).CheckType(128, false))
					throw new EElX509Error("Invalid PKCS#15 ASN.1 data");

				OctetStr = ((TElASN1SimpleTag) Seq.GetField(2)).Content;
				Seq = (TElASN1ConstrainedTag) Seq.GetField(1);
				if (Seq.Count != 2 || !Seq.GetField(0).CheckType(SB_ASN1_OID, false) || !CompareContent(((TElASN1SimpleTag) Seq.GetField(0)).Content, SB_OID_DES_EDE3_CBC) || !Seq.GetField(1).CheckType(SB_ASN1_OCTETSTRING, false))
					throw new EElX509Error("Invalid PKCS#15 ASN.1 data");

				Vn = ((TElASN1SimpleTag) Seq.GetField(1)).Content;
			} finally {
				Obj = Root;
				FreeAndNil(ref Obj);
				Root = Obj as TElASN1ConstrainedTag;
			}

			// Unwrapping steps: decrypt the last block using the block before it as the IV, which
			// gives Key. Decrypt everything except the last block with Key as the IV. Put Key in
			// place of the last block. Decrypt the result again with the wrapping IV.
			DeriveKeyPBKDF2(Password, Salt, t, 24, ref Pass);
			SetLength(ref Un, 8);
			SetLength(ref Tmp, 8);
			SetLength(ref Key, 8);
			SetLength(ref Unwrapped, Nn.Length);
			Move(Nn, Nn.Length - 16, Un, 0, 8);
			Move(Nn, Nn.Length - 8, Tmp, 0, 8);
			DecryptTripleDES(Pass, Un, Tmp, 0, 8, ref Key, 0, false);
			DecryptTripleDES(Pass, Key, Nn, 0, Nn.Length - 8, ref Unwrapped, 0, false);
			Move(Key, 0, Unwrapped, Nn.Length - 8, 8);
			DecryptTripleDES(Pass, Iv, Unwrapped, 0, Unwrapped.Length, ref Nn, 0, false);
			// The unwrapped layout is one length byte, 3 check bytes and the 24-byte key, so at
			// least 28 bytes are needed.
			if (Nn == null || Nn.Length < 28)
				throw new EElX509Error("Invalid PKCS#15 ASN.1 data");

			// A length byte other than 24 is taken as a wrong password.
			if (Nn[0] != 24)
				throw new EElX509Error("Invalid password");

			// Each byte pair 1/4, 2/5 and 3/6 must OR to 255. For example, 0x0F with 0xF0 passes,
			// while 0x0F with 0x0F does not.
			if ((Nn[1] | Nn[4]) != 255 || (Nn[2] | Nn[5]) != 255 || (Nn[3] | Nn[6]) != 255)
				throw new EElX509Error("No private key found");

			SetLength(ref Key, 24);
			Move(Nn, 4, Key, 0, 24);
			SetLength(ref Content, OctetStr.Length);
			// The last argument true applies padding handling here. The returned length i trims
			// Content to the plaintext.
			i = DecryptTripleDES(Key, Vn, OctetStr, 0, OctetStr.Length, ref Content, 0, true);
			SetLength(ref Content, i);
			Root = new TElASN1ConstrainedTag();
			try {
				if (!Root.LoadFromBuffer(Content))
					throw new EElX509Error("No private key found");

				if (Root.Count != 1 || !Root.GetField(0).CheckType(SB_ASN1_SEQUENCE, true))
					throw new EElX509Error("No private key found");

				Tag = (TElASN1ConstrainedTag) Root.GetField(0);
				// The plaintext must be a SEQUENCE of exactly five primitive fields. Only the
				// first two are used, and they are stored in Nn and Salt for reuse.
				if (Tag.Count != 5 || Tag.GetField(0).IsConstrained || Tag.GetField(1).IsConstrained || Tag.GetField(2).IsConstrained || Tag.GetField(3).IsConstrained || Tag.GetField(4).IsConstrained)
					throw new EElX509Error("No private key found");

				Nn = ((TElASN1SimpleTag) Tag.GetField(0)).Content;
				Salt = ((TElASN1SimpleTag) Tag.GetField(1)).Content;
			} finally {
				Obj = Root;
				FreeAndNil(ref Obj);
				Root = Obj as TElASN1ConstrainedTag;
			}

			byte[] PublicModulus = ((TElRSAKeyMaterial) FKeyMaterial).PublicModulus;
			byte[] PublicExponent = ((TElRSAKeyMaterial) FKeyMaterial).PublicExponent;
			if (Nn == null || Nn.Length == 0 || Salt == null || Salt.Length == 0)
				throw new EElX509Error("No private key found");

			if (PublicModulus == null || PublicModulus.Length == 0 || PublicExponent == null || PublicExponent.Length == 0)
				throw new EElX509Error("Invalid key material");

			// EncodePrivateKey is called twice. The call with t = 0 measures, and the second call
			// fills the sized buffer. The third value range is given with length 0.
			t = 0;
			((TElRSAKeyMaterial) FKeyMaterial).EncodePrivateKey(PublicModulus, 0, PublicModulus == null ? 0 : (int)(PublicModulus.Length), PublicExponent, 0, PublicExponent == null ? 0 : (int)(PublicExponent.Length), PublicExponent, 0, 0, Nn, 0, Nn == null ? 0 : (int)(Nn.Length), Salt, 0, Salt == null ? 0 : (int)(Salt.Length), ref RSAPrivateKeyInfo, 0, ref t);
			SetLength(ref RSAPrivateKeyInfo, t);
			((TElRSAKeyMaterial)FKeyMaterial).EncodePrivateKey(PublicModulus, 0, PublicModulus == null ? 0 : (int)(PublicModulus.Length), PublicExponent, 0, PublicExponent == null ? 0 : (int)(PublicExponent.Length), PublicExponent, 0, 0, Nn, 0, Nn == null ? 0 : (int)(Nn.Length), Salt, 0, Salt == null ? 0 : (int)(Salt.Length), ref RSAPrivateKeyInfo, 0, ref t);
			LoadKeyFromBuffer(RSAPrivateKeyInfo, 0, t);
			// A load that produced no valid private key is reported by throwing, not by returning
			// a code.
			if (!PrivateKeyExists || !FKeyMaterial.Valid)
				throw new EElX509Error("No private key found");
		}

		/// <summary>
		/// A Count of 0 means everything from the current position to the end; any other Count is
		/// clamped to the bytes remaining. The stream helpers below follow the same pattern and
		/// make a single Read call.
		/// </summary>
		public void LoadKeyFromStreamPKCS15(Stream Stream, string Password, [DefaultParameterValue(0)] int Count) {
			if (Count == 0)
				Count = (int)(Stream.Length - Stream.Position);
			else
				Count = (int)(Min((long)(int)(Stream.Length - Stream.Position), (long)Count));
			byte[] Buf = null;
			SetLength(ref Buf, Count);
			Stream.Read(Buf, 0, Buf == null ? 0 : (int)(Buf.Length));
			LoadKeyFromBufferPKCS15(Buf, Password);
		}

		/// <summary>
		/// Reads the clamped count and passes it to LoadFromBuffer, with no result returned.
		/// </summary>
		public void LoadFromStream(Stream Stream, [DefaultParameterValue(0)] int Count) {
			if (Count == 0)
				Count = (int)(Stream.Length - Stream.Position);
			else
				Count = (int)(Min((long)(int)(Stream.Length - Stream.Position), (long)Count));

			byte[] Buf = null;
			SetLength(ref Buf, Count);
			Stream.Read(Buf, 0, Buf == null ? 0 : (int)(Buf.Length));
			LoadFromBuffer(Buf);
		}

		/// <summary>
		/// Unlike the other stream helpers, this one returns without calling the loader when no
		/// bytes remain.
		/// </summary>
		public void LoadKeyFromStream(Stream Stream, [DefaultParameterValue(0)] int Count) {
			if (Count == 0)
				Count = (int)(Stream.Length - Stream.Position);
			else
				Count = (int)(Min((long)(int)(Count), (long)(Stream.Length - Stream.Position)));
			if (Count <= 0)
				return;

			byte[] Buf = null;
			SetLength(ref Buf, Count);
			try {
				Stream.Read(Buf, 0, Count);
				LoadKeyFromBuffer(Buf);
			} finally {

			}
		}

		/// <summary>
		/// Forwards the bytes and the pass phrase to LoadKeyFromBufferPEM and returns its result.
		/// </summary>
		public int LoadKeyFromStreamPEM(Stream Stream, string PassPhrase, [DefaultParameterValue(0)] int Count) {
			if (Count == 0)
				Count = (int)(Stream.Length - Stream.Position);
			else
				Count = (int)(Min((long)(int)(Count), (long)(Stream.Length - Stream.Position)));
			byte[] Buf = null;
			SetLength(ref Buf, Count);
			Stream.Read(Buf, 0, Buf == null ? 0 : (int)(Buf.Length));
			return LoadKeyFromBufferPEM(Buf, PassPhrase);
		}

		/// <summary>
		/// Forwards to LoadFromBufferPEM and returns its result.
		/// </summary>
		public int LoadFromStreamPEM(Stream Stream, string PassPhrase, [DefaultParameterValue(0)] int Count) {
			if (Count == 0)
				Count = (int)(Stream.Length - Stream.Position);
			else
				Count = (int)(Min((long)(int)(Count), (long)(Stream.Length - Stream.Position)));
			byte[] Buf = null;
			SetLength(ref Buf, Count);
			Stream.Read(Buf, 0, Buf == null ? 0 : (int)(Buf.Length));
			return LoadFromBufferPEM(Buf, PassPhrase);
		}

		/// <summary>
		/// Forwards to LoadFromBufferPFX and returns its result.
		/// </summary>
		public int LoadFromStreamPFX(Stream Stream, string Password, [DefaultParameterValue(0)] int Count) {
			if (Count == 0)
				Count = (int)(Stream.Length - Stream.Position);
			else
				Count = (int)(Min((long)(int)(Count), (long)(Stream.Length - Stream.Position)));
			byte[] Buf = null;
			SetLength(ref Buf, Count);
			Stream.Read(Buf, 0, Buf == null ? 0 : (int)(Buf.Length));
			return LoadFromBufferPFX(Buf, Password);
		}

		/// <summary>
		/// Forwards to the whole-buffer PVK overload, so Base64 detection still applies.
		/// </summary>
		public int LoadKeyFromStreamPVK(Stream Stream, string Password, [DefaultParameterValue(0)] int Count) {
			if (Count == 0)
				Count = (int)(Stream.Length - Stream.Position);
			else
				Count = (int)(Min((long)(int)(Count), (long)(Stream.Length - Stream.Position)));
			byte[] Buf = null;
			SetLength(ref Buf, Count);
			Stream.Read(Buf, 0, Buf == null ? 0 : (int)(Buf.Length));
			return LoadKeyFromBufferPVK(Buf, Password);
		}

		/// <summary>
		/// Passes the explicit range 0..Count. Because Buf has exactly Count bytes,
		/// LoadFromBufferSPC uses it without copying.
		/// </summary>
		public int LoadFromStreamSPC(Stream Stream, [DefaultParameterValue(0)] int Count) {
			if (Count == 0)
				Count = (int)(Stream.Length - Stream.Position);
			else
				Count = (int)(Min((long)(int)(Stream.Length - Stream.Position), (long)Count));

			byte[] Buf = null;
			SetLength(ref Buf, Count);
			Stream.Read(Buf, 0, Buf == null ? 0 : (int)(Buf.Length));
			return LoadFromBufferSPC(Buf, 0, Count);
		}

		/// <summary>
		/// Forwards to the whole-buffer MS overload, which copies the bytes once more before
		/// parsing.
		/// </summary>
		public int LoadKeyFromStreamMS(Stream Stream, [DefaultParameterValue(0)] int Count) {
			if (Count == 0)
				Count = (int)(Stream.Length - Stream.Position);
			else
				Count = (int)(Min((long)(int)(Count), (long)(Stream.Length - Stream.Position)));

			byte[] Buf = null;
			SetLength(ref Buf, Count);
			Stream.Read(Buf, 0, Buf == null ? 0 : (int)(Buf.Length));
			return LoadKeyFromBufferMS(Buf);
		}
	}
}
