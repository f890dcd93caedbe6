/*
 * Builds DER pieces of OCSP server replies: a nonce extension list, a responder name, the outer
 * response wrapping a basic response, an algorithm identifier with its parameters, and SHA-1 key
 * hashes. Each writer encodes its parts into an array of byte arrays and passes it to the ASN.1
 * SEQUENCE writer, often resizing and reusing the same array for an outer level.
 */
namespace SBOCSPServer
{
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
	public sealed class __Global // Global functions
	{
		public const int osoIncludeVersion = 1;

		/// <summary>
		/// Private, so the class is used only through its static members.
		/// </summary>
		private __Global()
		{
		}

		internal static byte[] WriteNonce(byte[] value)
		{
			byte[] ReturnValue;
			byte[][] Elements = default(byte[][]);
			SBUtils.__Global.SetLength(ref Elements, 2);
			Elements[0] = SBASN1.__Global.WriteOID(SBOCSPCommon.__Global.SB_OCSP_OID_NONCE);
			Elements[1] = SBASN1.__Global.WriteOctetString(value);
			// Inner SEQUENCE {OID, OCTET STRING value} is one extension.
			ReturnValue = SBASN1.__Global.WriteSequence(Elements);
			// The array is shrunk to one slot to wrap that extension in an outer SEQUENCE, giving
			// a list that holds just the nonce.
			SBUtils.__Global.SetLength(ref Elements, 1);
			Elements[0] = ReturnValue;
			return SBASN1.__Global.WriteSequence(Elements);
		}

		internal static byte[] WriteName(SBRDN.TElRelativeDistinguishedName n)
		{
			SBASN1Tree.TElASN1ConstrainedTag ASN1 = new SBASN1Tree.TElASN1ConstrainedTag();
			int Size;
			byte[] Buffer = default(byte[]);
			try
			{
				n.SaveToTag(ASN1);
				// First call with Size 0 only reports the size needed.
				Size = 0;
				ASN1.SaveToBuffer(ref Buffer, ref Size);
				SBUtils.__Global.SetLength(ref Buffer, Size);
				// Second call fills the buffer sized by the first; the following SetLength trims
				// it to the length actually written.
				ASN1.SaveToBuffer(ref Buffer, ref Size);
				SBUtils.__Global.SetLength(ref Buffer, Size);
			}
			finally
			{
				// The tag is freed through a temporary object reference, and the local is reset
				// from it.
				object TempObject = ASN1;
				SBUtils.__Global.FreeAndNil(ref TempObject);
				ASN1 = TempObject as SBASN1Tree.TElASN1ConstrainedTag;
			}
			return Buffer;
		}

		internal static byte[] WriteResponse(int Status, byte[] BasicResponse)
		{
			byte[][] Elements = default(byte[][]);
			SBUtils.__Global.SetLength(ref Elements, 2);
			byte[] ResponseStatus = default(byte[]);
			SBUtils.__Global.SetLength(ref ResponseStatus, 3);
			// These three bytes form a DER ENUMERATED of length one (tag 0x0A, length 0x01)
			// holding the status; Status is cut to its low byte, so only 0..255 can be encoded.
			ResponseStatus[0] = 0x0A;
			ResponseStatus[1] = 0x01;
			ResponseStatus[2] = (byte)Status;
			int BasicResponseLength;
			if (BasicResponse != null)
			{
				BasicResponseLength = BasicResponse.Length;
			}

			else
			{
				BasicResponseLength = 0;
			}

			byte[] ResponseBytes = default(byte[]);
			// The response bytes are added only when BasicResponse is non-empty; a null or empty
			// one gives a reply holding just the status.
			if (BasicResponseLength > 0)
			{
				Elements[0] = SBASN1.__Global.WriteOID(SBOCSPCommon.__Global.SB_OCSP_OID_BASIC_RESPONSE);
				Elements[1] = SBASN1.__Global.WriteOctetString(BasicResponse);
				// SEQUENCE {basic response OID, OCTET STRING of the basic response}, explicitly
				// tagged.
				ResponseBytes = SBASN1.__Global.WriteExplicit(SBASN1.__Global.WriteSequence(Elements));
				// Empties the array before the resize to one slot below, so no earlier entry
				// stays.
				SBUtils.__Global.SetLength(ref Elements, 0);
			}

			SBUtils.__Global.SetLength(ref Elements, 1);
			Elements[0] = ResponseStatus;
			// Same length test as above, so ResponseBytes is placed only when it was built.
			if (BasicResponseLength > 0)
			{
				SBUtils.__Global.SetLength(ref Elements, 2);
				Elements[1] = ResponseBytes;
			}

			return SBASN1.__Global.WriteSequence(Elements);
		}

		internal static byte[] SHA1Digest(byte[] d)
		{
			// Returns the 20-byte SHA-1 of d.
			SBUtils.TMessageDigest160 mdg = SBSHA.__Global.HashSHA1(d);
			return SBUtils.__Global.DigestToBinary160(mdg);
		}

		/// <summary>
		/// Returns SEQUENCE {OID, parameters}. A DSA key gets SEQUENCE {P, Q, G} whatever the OID.
		/// Otherwise an OID mapped to RSA-PSS gets PSS parameters, one mapped to 12 gets OAEP
		/// parameters, and any other OID gets NULL. The two RSA branches cast KeyMaterial to
		/// TElRSAKeyMaterial, so other key types throw an InvalidCastException there.
		/// </summary>
		internal static byte[] WriteHashAlgorithm(byte[] Hash_Oid, SBPublicKeyCrypto.TElPublicKeyMaterial KeyMaterial)
		{
			byte[][] Elements = default(byte[][]);
			SBUtils.__Global.SetLength(ref Elements, 2);
			Elements[0] = SBASN1.__Global.WriteOID(Hash_Oid);
			byte[][] DSA_Params = default(byte[][]);
			if (KeyMaterial is SBPublicKeyCrypto.TElDSAKeyMaterial)
			{
				SBUtils.__Global.SetLength(ref DSA_Params, 3);
				DSA_Params[0] = SBASN1.__Global.WriteInteger(((SBPublicKeyCrypto.TElDSAKeyMaterial) KeyMaterial).P, 2);
				DSA_Params[1] = SBASN1.__Global.WriteInteger(((SBPublicKeyCrypto.TElDSAKeyMaterial) KeyMaterial).Q, 2);
				DSA_Params[2] = SBASN1.__Global.WriteInteger(((SBPublicKeyCrypto.TElDSAKeyMaterial) KeyMaterial).G, 2);
				Elements[1] = SBASN1.__Global.WriteSequence(DSA_Params);
			}

			else if (SBUtils.__Global.GetSigAlgorithmByOID(Hash_Oid) == SBUtils.__Global.SB_CERT_ALGORITHM_ID_RSAPSS)
				Elements[1] = ((SBPublicKeyCrypto.TElRSAKeyMaterial.MetaClass) ((SBPublicKeyCrypto.TElRSAKeyMaterial) KeyMaterial).GetMetaClass())
					.WritePSSParams(((SBPublicKeyCrypto.TElRSAKeyMaterial) KeyMaterial).HashAlgorithm,
						((SBPublicKeyCrypto.TElRSAKeyMaterial) KeyMaterial).SaltSize,
						((SBPublicKeyCrypto.TElRSAKeyMaterial) KeyMaterial).MGFAlgorithm,
						((SBPublicKeyCrypto.TElRSAKeyMaterial) KeyMaterial).TrailerField);
			else if (SBUtils.__Global.GetSigAlgorithmByOID(Hash_Oid) == 12)
				Elements[1] = ((SBPublicKeyCrypto.TElRSAKeyMaterial.MetaClass) ((SBPublicKeyCrypto.TElRSAKeyMaterial) KeyMaterial).GetMetaClass())
					.WriteOAEPParams(((SBPublicKeyCrypto.TElRSAKeyMaterial) KeyMaterial).HashAlgorithm,
					((SBPublicKeyCrypto.TElRSAKeyMaterial) KeyMaterial).MGFAlgorithm, ((SBPublicKeyCrypto.TElRSAKeyMaterial) KeyMaterial).StrLabel);
			else Elements[1] = SBASN1.__Global.WriteNULL();
			return SBASN1.__Global.WriteSequence(Elements);
		}

		internal static byte[] publicKeyHash(SBX509.TElX509Certificate cert)
		{
			byte[] keyBlob;
			cert.GetPublicKeyBlob(out keyBlob);
			// The hash covers the bytes GetPublicKeyBlob returns.
			return SHA1Digest(keyBlob);
		}
	}
}
