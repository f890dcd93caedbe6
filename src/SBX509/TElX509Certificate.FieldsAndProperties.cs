using SBX509Ext;

namespace SBX509
{
	public partial class TElX509Certificate : SBUtils.TSBControlBase
	{
	private void ReadRDN(SBASN1Tree.TElASN1ConstrainedTag Seq, SBRDN.TElRelativeDistinguishedName Name)
	{
		byte[] buf = default(byte[]);
		int j = default(int);

		// Clearing first makes a re-read replace the previous entries rather than append to them.
		Name.Clear();
		for (int i = 0; i < Seq.Count; i++)
		{
			// Each element of the Name SEQUENCE must be a SET (0x31), and each SET member must be
			// a SEQUENCE (0x30) of exactly OID and value.
			if (!Seq.GetField(i).CheckType(SBASN1.__Global.SB_ASN1_SET, true))
				throw new EElCertificateError("Invalid certificate data");

			SBASN1Tree.TElASN1ConstrainedTag rdn =
				Seq.GetField(i) as SBASN1Tree.TElASN1ConstrainedTag;
			
			for (int k = 0; k < rdn.Count; k++)
			{
				if (!rdn.GetField(k).CheckType(SBASN1.__Global.SB_ASN1_SEQUENCE, true))
					throw new EElCertificateError("Invalid certificate data");

				SBASN1Tree.TElASN1ConstrainedTag attr = 
					rdn.GetField(k) as SBASN1Tree.TElASN1ConstrainedTag;

				if ((attr.Count != 2 || !attr.GetField(0).CheckType(SBASN1.__Global.SB_ASN1_OID, false)))
					throw new SBX509Ext.EElCertificateError("Invalid certificate data");
				
				byte[] oid = (attr.GetField(0) as SBASN1Tree.TElASN1SimpleTag).Content;

				if (!attr.GetField(1).IsConstrained)
				{
					// Primitive values are stored as content together with their tag, so the
					// string type can be reproduced on writing.
					j = Name.Add(oid, (attr.GetField(1) as SBASN1Tree.TElASN1SimpleTag).Content,
						(attr.GetField(1) as SBASN1Tree.TElASN1SimpleTag).TagId);

					// The group is the index of the enclosing SET, so attributes from one
					// multi-valued RDN share a group number.
					Name.set_Groups(j, i);
				}
				else
				{
					int bufsize = 0;

					// SaveToBuffer runs around SetLength so buf is sized from bufsize before being
					// filled. The whole constructed encoding is stored with tag 0.
					attr.GetField(1).SaveToBuffer(ref buf, ref bufsize);
					SBUtils.__Global.SetLength(ref buf, bufsize);

					attr.GetField(1).SaveToBuffer(ref buf, ref bufsize);
					SBUtils.__Global.SetLength(ref buf, bufsize);
					j = Name.Add(oid, buf, 0);

					Name.set_Groups(j, i);
				}
			}
		}  // for i
	}


	private System.DateTime ReadTime(SBASN1Tree.TElASN1CustomTag Tag)
	{
		// Only UTCTime (0x17) and GeneralizedTime (0x18) are accepted; any other tag is invalid
		// certificate data.
		if (Tag.CheckType(0x17, false))
			return SBUtils.__Global.UTCTimeToDateTime(SBUtils.__Global.StringOfBytes((Tag as 
				SBASN1Tree.TElASN1SimpleTag).Content), false);
		
		if (Tag.CheckType(0x18, false))
			return SBUtils.__Global.GeneralizedTimeToDateTime(SBUtils.__Global.StringOfBytes((Tag as 
				SBASN1Tree.TElASN1SimpleTag).Content));

		throw new SBX509Ext.EElCertificateError("Invalid certificate data");
	}

	
	private void ReadSubjectPublicKeyInfo(SBASN1Tree.TElASN1ConstrainedTag Tag)
	{
		if (Tag.Count == 2 && (Tag.GetField(0).CheckType(SBASN1.__Global.SB_ASN1_SEQUENCE, true)) && (Tag.GetField(1).CheckType(SBASN1.__Global.SB_ASN1_BITSTRING, false)))
		{
            try
            {
                FtbsCertificate.FSubjectPublicKeyInfo.FAlgorithm = 
                SBAlgorithmIdentifier.TElAlgorithmIdentifier.CreateFromTag(Tag.GetField(0) as SBASN1Tree.TElASN1ConstrainedTag);
                
				FtbsCertificate.FSubjectPublicKeyInfo.FEncryptionParameters =
					TElEncryptionParameters.CreateFromAlgorithmIdentifier(FtbsCertificate.FSubjectPublicKeyInfo.FAlgorithm);

				// PSS and OAEP parameters are checked before plain RSA parameters. This order has
				// to be kept if these types derive from the RSA one.
				if (FtbsCertificate.FSubjectPublicKeyInfo.FEncryptionParameters is TElRSAPSSSignParameters)
				{
					FtbsCertificate.FSubjectPublicKeyInfo.FPublicKeyAlgorithm = 11;
					
					// Assign copies into the existing FPSSParams object, so the PSSParams property
					// keeps returning the same instance.
					FPSSParams.Assign(FtbsCertificate.FSubjectPublicKeyInfo.FEncryptionParameters);
				}
				else if (FtbsCertificate.FSubjectPublicKeyInfo.FEncryptionParameters is TElRSAOAEPEncryptionParameters)
				{
					FtbsCertificate.FSubjectPublicKeyInfo.FPublicKeyAlgorithm = 12;
					
					FOAEPParams.Assign(FtbsCertificate.FSubjectPublicKeyInfo.FEncryptionParameters);
				}
				else if (FtbsCertificate.FSubjectPublicKeyInfo.FEncryptionParameters is TElRSAEncryptionParameters)
					FtbsCertificate.FSubjectPublicKeyInfo.FPublicKeyAlgorithm = 0;
				else if (FtbsCertificate.FSubjectPublicKeyInfo.FEncryptionParameters is TElDSAEncryptionParameters)
					FtbsCertificate.FSubjectPublicKeyInfo.FPublicKeyAlgorithm = 4;
				else if (FtbsCertificate.FSubjectPublicKeyInfo.FEncryptionParameters is TElDHEncryptionParameters)
					FtbsCertificate.FSubjectPublicKeyInfo.FPublicKeyAlgorithm = 6;
				else if (FtbsCertificate.FSubjectPublicKeyInfo.FEncryptionParameters is TElECParameters)
				{
					FtbsCertificate.FSubjectPublicKeyInfo.FPublicKeyAlgorithm = 21;
					FECParams.Assign(FtbsCertificate.FSubjectPublicKeyInfo.FEncryptionParameters);
				}
				else
					FtbsCertificate.FSubjectPublicKeyInfo.FPublicKeyAlgorithm = 65535;

				byte[] buf = (Tag.GetField(1) as SBASN1Tree.TElASN1SimpleTag).Content;

				// DER BIT STRING content begins with an unused-bits count; a key must fill whole
				// bytes, so a null, empty or nonzero-leading value is rejected.
				if (buf == null || buf.Length < 1 || buf[0] != 0)
					throw new SBX509Ext.EElCertificateError("Invalid certificate data");
				
				// FRawData keeps that leading count byte, while buf and FPublicKeyBlob drop it.
				// Hashes over FRawData therefore include it.
				FtbsCertificate.FSubjectPublicKeyInfo.FRawData = buf;
				buf = SBUtils.__Global.CloneBuffer(buf, 1, buf == null ? 0 : buf.Length - 1);

				// EC key content is taken as raw bytes without ASN.1 parsing; every other
				// algorithm must parse as ASN.1 below.
				if (FtbsCertificate.FSubjectPublicKeyInfo.FPublicKeyAlgorithm == 21)
				{
					SBUtils.__Global.SetLength(ref FPublicKeyBlob, 
						buf == null ? 0 : buf.Length); 
					SBUtils.__Global.Move(buf, 0, FPublicKeyBlob, 0, FPublicKeyBlob == null ? 0 : FPublicKeyBlob.Length);
				}
				else
				{
					SBASN1Tree.TElASN1ConstrainedTag KeyTag =
						new SBASN1Tree.TElASN1ConstrainedTag();
					try
					{
						// Unparsable or empty key content is tolerated only when the algorithm is
						// 65535 (parameters of no known type). The blob is then still copied, and
						// LoadPublicKey gets an unloaded tag.
						if ((buf == null || buf.Length == 0 || !KeyTag.LoadFromBuffer(buf)) &&
							FtbsCertificate.FSubjectPublicKeyInfo.FPublicKeyAlgorithm != 65535)
							throw new SBX509Ext.EElCertificateError("Invalid certificate data");
                        
						SBUtils.__Global.SetLength(ref FPublicKeyBlob, 
							buf == null ? 0 : buf.Length); 
						SBUtils.__Global.Move(buf, 0, FPublicKeyBlob, 0, FPublicKeyBlob == null ? 0 : FPublicKeyBlob.Length);

						if (FtbsCertificate.FSubjectPublicKeyInfo.FEncryptionParameters != null)
							FtbsCertificate.FSubjectPublicKeyInfo.FEncryptionParameters.LoadPublicKey(KeyTag);
					}
					finally
					{
					  object obj = KeyTag;
					  SBUtils.__Global.FreeAndNil(ref obj);
					  KeyTag = obj as SBASN1Tree.TElASN1ConstrainedTag;
					}
				} // else
			}
			catch
			{
				throw new SBX509Ext.EElCertificateError("Invalid certificate data");
			}
		}
		else
		    throw new SBX509Ext.EElCertificateError("Invalid certificate data");
	}

	/// <summary>
	/// Gets the certificate's MD5 hash.
	/// </summary>
	public SBUtils.TMessageDigest128 GetHashMD5()
	{
		// The digest covers FPData, the bytes exposed as CertificateBinary. With no data, the
		// digest of zero bytes is returned.
		return SBMD.__Global.HashMD5(FPData, (uint)(FPData == null ? 0 : FPData.Length));
	}

	/// <summary>
	/// Gets the certificate's SHA1 hash.
	/// </summary>
	public SBUtils.TMessageDigest160 GetHashSHA1()
	{
		// Same input as GetHashMD5: FPData, or zero bytes when it is null.
		return SBSHA.__Global.HashSHA1(FPData, (uint)(FPData == null ? 0 : FPData.Length));
	}

	/// <summary>
	/// Gets a 0-leading-stripped SHA1 digest of the public key for key identifier calc
	/// purposes.
	/// </summary>
	public SBUtils.TMessageDigest160 GetKeyHashSHA1()
	{
		int ExponentSize = default(int);
		int ModulusSize = default(int);
		byte[] Modulus = default(byte[]);
		byte[] Exponent = default(byte[]);

		if (PublicKeyAlgorithm == 0)
		{
			ExponentSize = 0;
			// GetRSAParams is called twice. The lengths from the first call size Modulus and
			// Exponent, and the second call fills them.
			GetRSAParams(ref Modulus, ref ModulusSize, ref Exponent, ref ExponentSize);
			SBUtils.__Global.SetLength(ref Modulus, ModulusSize); SBUtils.__Global.SetLength(ref Exponent, ExponentSize);
			GetRSAParams(ref Modulus, ref ModulusSize, ref Exponent, ref ExponentSize);
			int j = 0;
			// Leading zero bytes are skipped so the digest covers only significant bytes. For
			// example, a 257-byte buffer 00 C3 ... is hashed from index 1, over 256 bytes.
			for (j = 0; j < ModulusSize && Modulus[j] == 0; j++)
			{
			}
			// If every byte is zero, or ModulusSize is 0, the digest of an empty buffer is returned.
			if (j < ModulusSize)
				return SBSHA.__Global.HashSHA1(SBUtils.__Global.CloneBuffer(Modulus, j, ModulusSize - j));
			else
				return SBSHA.__Global.HashSHA1(SBUtils.__Global.EmptyBuffer);
		}
		else
			return SBSHA.__Global.HashSHA1(FtbsCertificate.FSubjectPublicKeyInfo.FRawData);
	} // GetKeyHashSHA1

	/// <summary>
	/// Reports the certifiacte public key length in bits.
	/// </summary>
	public int GetPublicKeySize()
	{
		// Without key material the size is reported as 0, not as an error.
		if (FKeyMaterial != null)
			return FKeyMaterial.Bits;
		else
			return 0;
	} // GetPublicKeySize

	/// <summary>
	/// Writes the SubjectKeyIdentifier extension with an SHA1 digest of the public key.
	/// </summary>
	public byte[] WriteExtensionSubjectKeyIdentifier()
	{
		// The writer is freed in finally, so it is released even if writing throws.
		SBX509Ext.TElExtensionWriter w = new SBX509Ext.TElExtensionWriter(FCertificateExtensions, true);
		try
		{
		    return w.WriteExtensionSubjectKeyIdentifier();
		}
		finally
		{
		  object obj = w;
		  SBUtils.__Global.FreeAndNil(ref obj);
		  w = obj as SBX509Ext.TElExtensionWriter;
		}
    } // WriteExtensionSubjectKeyIdentifier

	public byte[] WriteIssuer()
	{
		byte[] DN = default(byte[]);
		int i = default(int);
		int p = default(int);

		byte[][] attr = default(byte[][]);
		SBUtils.__Global.SetLength(ref attr, 2);

		byte[][] rdns = default(byte[][]), rdn = default(byte[][]);
		SBUtils.__Global.SetLength(ref rdn, 1);
		
		SBUtils.__Global.SetLength(ref rdns, 0);
		
		// With no parsed issuer RDN, the name is built from FNewIssuer in a fixed order: Country,
		// StateOrProvince, Locality, Organization, OrganizationUnit, CommonName, EMailAddress.
		// Null or empty fields are skipped.
		if (FIssuerRDN.Count == 0)
		{
		// Each field becomes its own single-attribute SET. attr and rdn are reused, and each one
		// is encoded into rdns before the next field overwrites it.
		if ((FNewIssuer.Country != null && FNewIssuer.Country.Length > 0))
		{
			attr[0] = SBASN1.__Global.WriteOID(((SBUtils.TBufferTypeConst)"U\u0004\u0006").Data);
			if (UseUTF8)
				attr[1] = SBASN1.__Global.WriteUTF8String(FNewIssuer.Country);
			else
				attr[1] = SBASN1.__Global.WritePrintableString(FNewIssuer.Country);

			rdn[0] = SBASN1.__Global.WriteSequence(attr);
			i = rdns == null ? 0 : rdns.Length;
			SBUtils.__Global.SetLength(ref rdns, i + 1);
			rdns[i] = SBASN1.__Global.WriteSet(rdn);
		}
		if ((FNewIssuer.StateOrProvince != null && FNewIssuer.StateOrProvince.Length > 0))
		{
			attr[0] = SBASN1.__Global.WriteOID(((SBUtils.TBufferTypeConst)"U\u0004\u0008").Data);
			if (UseUTF8)
				attr[1] = SBASN1.__Global.WriteUTF8String(FNewIssuer.StateOrProvince);
			else
				attr[1] = SBASN1.__Global.WritePrintableString(FNewIssuer.StateOrProvince);

			rdn[0] = SBASN1.__Global.WriteSequence(attr);
			i = rdns == null ? 0 : rdns.Length;
			SBUtils.__Global.SetLength(ref rdns, i + 1);
			rdns[i] = SBASN1.__Global.WriteSet(rdn);
		}
		if ((FNewIssuer.Locality != null && FNewIssuer.Locality.Length > 0))
		{
			attr[0] = SBASN1.__Global.WriteOID(((SBUtils.TBufferTypeConst)"U\u0004\u0007").Data);
			if (UseUTF8)
				attr[1] = SBASN1.__Global.WriteUTF8String(FNewIssuer.Locality);
			else
				attr[1] = SBASN1.__Global.WritePrintableString(FNewIssuer.Locality);

			rdn[0] = SBASN1.__Global.WriteSequence(attr);
			i = rdns == null ? 0 : rdns.Length;
			SBUtils.__Global.SetLength(ref rdns, i + 1);
			rdns[i] = SBASN1.__Global.WriteSet(rdn);
		}
		if ((FNewIssuer.Organization != null && FNewIssuer.Organization.Length > 0))
		{
			attr[0] = SBASN1.__Global.WriteOID(((SBUtils.TBufferTypeConst)"U\u0004\n").Data);
			if (UseUTF8)
				attr[1] = SBASN1.__Global.WriteUTF8String(FNewIssuer.Organization);
			else
				attr[1] = SBASN1.__Global.WritePrintableString(FNewIssuer.Organization);

			rdn[0] = SBASN1.__Global.WriteSequence(attr);
			i = rdns == null ? 0 : rdns.Length;
			SBUtils.__Global.SetLength(ref rdns, i + 1);
			rdns[i] = SBASN1.__Global.WriteSet(rdn);
		}
		if ((FNewIssuer.OrganizationUnit != null && FNewIssuer.OrganizationUnit.Length > 0))
		{
			attr[0] = SBASN1.__Global.WriteOID(((SBUtils.TBufferTypeConst)"U\u0004\u000B").Data);
			if (UseUTF8)
				attr[1] = SBASN1.__Global.WriteUTF8String(FNewIssuer.OrganizationUnit);
			else
				attr[1] = SBASN1.__Global.WritePrintableString(FNewIssuer.OrganizationUnit);

			rdn[0] = SBASN1.__Global.WriteSequence(attr);
			i = rdns == null ? 0 : rdns.Length;
			SBUtils.__Global.SetLength(ref rdns, i + 1);
			rdns[i] = SBASN1.__Global.WriteSet(rdn);
		}
		if ((FNewIssuer.CommonName != null && FNewIssuer.CommonName.Length > 0))
		{
			attr[0] = SBASN1.__Global.WriteOID(SBUtils.__Global.SB_CERT_OID_COMMON_NAME.Data);

			if (UseUTF8)
				attr[1] = SBASN1.__Global.WriteUTF8String(FNewIssuer.CommonName);
			else
				attr[1] = SBASN1.__Global.WritePrintableString(FNewIssuer.CommonName);

			rdn[0] = SBASN1.__Global.WriteSequence(attr);
			i = rdns == null ? 0 : rdns.Length;
			SBUtils.__Global.SetLength(ref rdns, i + 1);
			rdns[i] = SBASN1.__Global.WriteSet(rdn);
		}
		// EMailAddress is always written as IA5String, whatever UseUTF8 says.
		if ((FNewIssuer.EMailAddress != null && FNewIssuer.EMailAddress.Length > 0))
		{
			attr[0] = SBASN1.__Global.WriteOID(SBUtils.__Global.SB_CERT_OID_EMAIL.Data);
			attr[1] = SBASN1.__Global.WriteIA5String(FNewIssuer.EMailAddress);
			rdn[0] = SBASN1.__Global.WriteSequence(attr);
			i = rdns == null ? 0 : rdns.Length;
			SBUtils.__Global.SetLength(ref rdns, i + 1);
			rdns[i] = SBASN1.__Global.WriteSet(rdn);
		}
		// An issuer with no filled fields would encode an empty Name, so it is rejected.
		if (rdns == null || rdns.Length == 0)
			throw new SBX509Ext.EElCertificateError("Issuer fields are empty");
		}
		else
		{
		// Groups recorded by ReadRDN are not consulted here. Each entry is written as its own
		// single-attribute SET, in list order.
		p = FIssuerRDN.Count;
		SBUtils.__Global.SetLength(ref rdns, p);
		int last = FIssuerRDN.Count - 1;
		for (i = 0; i <= last; i++)
		{
			attr[0] = SBASN1.__Global.WriteOID(FIssuerRDN.get_OIDs(i));

			// Tag 0 means no stored string type. Email entries are then written as IA5String and
			// others according to UseUTF8, while a nonzero tag is written back as-is.
			if (FIssuerRDN.get_Tags(i) == 0)
				if (SBUtils.__Global.CompareContent(SBUtils.__Global.SB_CERT_OID_EMAIL, FIssuerRDN.get_OIDs(i)))
					attr[1] = SBASN1.__Global.WriteIA5String(FIssuerRDN[i]);
				else
					if (UseUTF8)
						attr[1] =
							SBASN1.__Global.WriteUTF8String(FIssuerRDN[i]);
					else
						attr[1] =
							SBASN1.__Global.WritePrintableString(FIssuerRDN[i]);
			else
				attr[1] =
					SBASN1.__Global.WritePrimitive(FIssuerRDN.get_Tags(i), FIssuerRDN[i]);

			rdn[0] = SBASN1.__Global.WriteSequence(attr);
			rdns[i] = SBASN1.__Global.WriteSet(rdn);
		}} // else

		DN = SBASN1.__Global.WriteSequence(rdns);

		return DN;
	} // WriteIssuer

	/// <summary>
	/// Serializes the certificate serial number property to a binary ASN.1 integer field.
	/// </summary>
	public byte[] WriteSerialNumber()
	{
		// A null or empty serial is written as INTEGER 0.
		if (FtbsCertificate.FSerialNumber != null && FtbsCertificate.FSerialNumber.Length > 0)
			return SBASN1.__Global.WriteInteger(FtbsCertificate.FSerialNumber, SBASN1.__Global.SB_ASN1_INTEGER);

		return SBASN1.__Global.WriteInteger(0, SBASN1.__Global.SB_ASN1_INTEGER);
	}

   	public byte[] WriteSubject()
   	{
		byte[] DN = null;
		int i = default(int);
		int p = default(int);

		byte[][] attr = default(byte[][]);
		SBUtils.__Global.SetLength(ref attr, 2);

		byte[][] rdns = null, rdn = default(byte[][]);
		SBUtils.__Global.SetLength(ref rdn, 1);
		
		SBUtils.__Global.SetLength(ref rdns, 0);

		// Same construction as WriteIssuer, but driven by FSubjectRDN and FNewSubject.
		if (FSubjectRDN.Count == 0)
		{
		if ((FNewSubject.Country != null && FNewSubject.Country.Length > 0))
		{
			attr[0] = SBASN1.__Global.WriteOID(((SBUtils.TBufferTypeConst)"U\u0004\u0006").Data);
			if (UseUTF8)
				attr[1] = SBASN1.__Global.WriteUTF8String(FNewSubject.Country);
			else
				attr[1] = SBASN1.__Global.WritePrintableString(FNewSubject.Country);
			rdn[0] = SBASN1.__Global.WriteSequence(attr);
			i = rdns == null ? 0 : rdns.Length;
			SBUtils.__Global.SetLength(ref rdns, i + 1);
			rdns[i] = SBASN1.__Global.WriteSet(rdn);
		}
		if ((FNewSubject.StateOrProvince != null && FNewSubject.StateOrProvince.Length > 0))
		{
			attr[0] = SBASN1.__Global.WriteOID(((SBUtils.TBufferTypeConst)"U\u0004\u0008").Data);
			if (UseUTF8)
				attr[1] = SBASN1.__Global.WriteUTF8String(FNewSubject.StateOrProvince);
			else
				attr[1] = SBASN1.__Global.WritePrintableString(FNewSubject.StateOrProvince);

			rdn[0] = SBASN1.__Global.WriteSequence(attr);
			i = rdns == null ? 0 : rdns.Length;
			SBUtils.__Global.SetLength(ref rdns, i + 1);
			rdns[i] = SBASN1.__Global.WriteSet(rdn);
		}
		if ((FNewSubject.Locality != null && FNewSubject.Locality.Length > 0))
		{
			attr[0] = SBASN1.__Global.WriteOID(((SBUtils.TBufferTypeConst)"U\u0004\u0007").Data);
			
			if (UseUTF8)
				attr[1] = SBASN1.__Global.WriteUTF8String(FNewSubject.Locality);
			else
				attr[1] = SBASN1.__Global.WritePrintableString(FNewSubject.Locality);
		
			rdn[0] = SBASN1.__Global.WriteSequence(attr);
			i = rdns == null ? 0 : rdns.Length;
			SBUtils.__Global.SetLength(ref rdns, i + 1);
			rdns[i] = SBASN1.__Global.WriteSet(rdn);
		}
		if ((FNewSubject.Organization != null && FNewSubject.Organization.Length > 0))
		{
			attr[0] = SBASN1.__Global.WriteOID(((SBUtils.TBufferTypeConst)"U\u0004\n").Data);
			if (UseUTF8)
				attr[1] = SBASN1.__Global.WriteUTF8String(FNewSubject.Organization);
			else
				attr[1] = SBASN1.__Global.WritePrintableString(FNewSubject.Organization);
			
			rdn[0] = SBASN1.__Global.WriteSequence(attr);
			i = rdns == null ? 0 : rdns.Length;
			SBUtils.__Global.SetLength(ref rdns, i + 1);
			rdns[i] = SBASN1.__Global.WriteSet(rdn);
		}
		if ((FNewSubject.OrganizationUnit != null && FNewSubject.OrganizationUnit.Length > 0))
		{
			attr[0] = SBASN1.__Global.WriteOID(((SBUtils.TBufferTypeConst)"U\u0004\u000B").Data);
			
			if (UseUTF8)
				attr[1] = SBASN1.__Global.WriteUTF8String(FNewSubject.OrganizationUnit);
			else
				attr[1] = SBASN1.__Global.WritePrintableString(FNewSubject.OrganizationUnit);

			rdn[0] = SBASN1.__Global.WriteSequence(attr);
			i = rdns == null ? 0 : rdns.Length;
			SBUtils.__Global.SetLength(ref rdns, i + 1);
			rdns[i] = SBASN1.__Global.WriteSet(rdn);
		}
		if ((FNewSubject.CommonName != null && FNewSubject.CommonName.Length > 0))
		{
			attr[0] = SBASN1.__Global.WriteOID(SBUtils.__Global.SB_CERT_OID_COMMON_NAME.Data);
			
			if (UseUTF8)
				attr[1] = SBASN1.__Global.WriteUTF8String(FNewSubject.CommonName);
			else
				attr[1] = SBASN1.__Global.WritePrintableString(FNewSubject.CommonName);

			rdn[0] = SBASN1.__Global.WriteSequence(attr);
			i = rdns == null ? 0 : rdns.Length;
			SBUtils.__Global.SetLength(ref rdns, i + 1);
			rdns[i] = SBASN1.__Global.WriteSet(rdn);
		}
		if ((FNewSubject.EMailAddress != null && FNewSubject.EMailAddress.Length > 0))
		{
			attr[0] = SBASN1.__Global.WriteOID(SBUtils.__Global.SB_CERT_OID_EMAIL.Data);
			attr[1] = SBASN1.__Global.WriteIA5String(FNewSubject.EMailAddress);
			rdn[0] = SBASN1.__Global.WriteSequence(attr);
			i = rdns == null ? 0 : rdns.Length;
			SBUtils.__Global.SetLength(ref rdns, i + 1);
			rdns[i] = SBASN1.__Global.WriteSet(rdn);
		}
		// Subject fields that are all empty are rejected, just as in WriteIssuer.
		if (rdns == null || rdns.Length == 0 || rdns[0] == null)
			throw new SBX509Ext.EElCertificateError("Subject fields are empty");
		}
		else
		{
			p = FSubjectRDN.Count;
			SBUtils.__Global.SetLength(ref rdns, p);
			int last = FSubjectRDN.Count - 1;
			for (i = 0; i <= last; i++)
			{
				attr[0] = SBASN1.__Global.WriteOID(FSubjectRDN.get_OIDs(i));

				// Tag 0 takes the same email/UTF8/Printable choice as in WriteIssuer; a nonzero
				// stored tag is written back unchanged.
				if (FSubjectRDN.get_Tags(i) == 0)
					if (SBUtils.__Global.CompareContent(FSubjectRDN.get_OIDs(i), SBUtils.__Global.SB_CERT_OID_EMAIL))
						attr[1] = SBASN1.__Global.WriteIA5String(FSubjectRDN[i]);
					else
						if (UseUTF8)
							attr[1] =
								SBASN1.__Global.WriteUTF8String(FSubjectRDN[i]);
						else
							attr[1] =
								SBASN1.__Global.WritePrintableString(FSubjectRDN[i]);
				else	
					attr[1] =
						SBASN1.__Global.WritePrimitive(FSubjectRDN.get_Tags(i), FSubjectRDN[i]);

				rdn[0] = SBASN1.__Global.WriteSequence(attr);
				rdns[i] = SBASN1.__Global.WriteSet(rdn);
			}
		} // else

		DN = SBASN1.__Global.WriteSequence(rdns);

		return DN;
   	} //WriteSubject
   		
	/// <summary>
	/// Checks the internal key representation for consitency. 
	/// </summary>
	public bool IsKeyValid()
	{
		bool result = false;

		// A certificate without a private key always reports false, even when its public key
		// material is consistent.
		if (!PrivateKeyExists)
			return result;

		// PrivateKeyExists being true is relied on to mean FKeyMaterial is set.
		return FKeyMaterial.Valid;
	} // IsKeyValid

	public virtual MetaClass GetMetaClass() { return (TElX509Certificate.MetaClass.instance); }

	/// <summary>
	/// Autodetects exported private key file's format.
	/// </summary>
	public static int DetectKeyFileFormat(System.IO.Stream Stream, string Password)
	{
		// The static overloads delegate to the shared metaclass instance, so format detection
		// needs no certificate object.
		return TElX509Certificate.MetaClass.instance.DetectKeyFileFormat(Stream, Password);
	}

	/// <summary>
	/// Autodetects exported private key file's format.
	/// </summary>
	public static int DetectKeyFileFormat(string FileName, string Password)
	{
		return TElX509Certificate.MetaClass.instance.DetectKeyFileFormat(FileName, Password);
	}

	/// <summary>
	/// Autodetects exported certificate file's format.
	/// </summary>
	public static int DetectCertFileFormat(System.IO.Stream Stream)
	{
		return TElX509Certificate.MetaClass.instance.DetectCertFileFormat(Stream);
	}

	/// <summary>
	/// Autodetects exported certificate file's format.
	/// </summary>
	public static int DetectCertFileFormat(string FileName)
	{
		return TElX509Certificate.MetaClass.instance.DetectCertFileFormat(FileName);
	}

	/// <summary>
	/// Represents binary DER-encoded X509 certificate.
	/// </summary>
	public byte[] CertificateBinary
	{
		get
		{
			return FPData;
		}
	}

	/// <summary>
	/// Reports the certificate size as specified in the Size field of the certificate.
	/// </summary>
	public int CertificateSize
	{
		get
		{
			// This returns the stored FAllSize; it is not recomputed from CertificateBinary.
			return FAllSize;
		}
	}

	/// <summary>
	/// Exposes SignatureAlgorithm property of the certificate. 
	/// </summary>
	public int SignatureAlgorithm
	{
		get
		{
			return GetSignatureAlgorithm();
		}
	}

	/// <summary>
	/// Exposes Signature property of the certificate. 
	/// </summary>
	public byte[] Signature
	{
		get
		{
			return FSignatureValue;
		}
	}

	/// <summary>
	/// Specifies the X.509 certificate version.
	/// </summary>
	public byte Version
	{
		get
		{
			return GetVersion();
		}
		set
		{
			SetVersion(value);
		}
	}

	/// <summary>
	/// Exposes the SerialNumber field of the certificate.
	/// </summary>
	public byte[] SerialNumber
	{
		get
		{
			return GetSerialNumber();
		}
		set
		{
			SetSerialNumber(value);
		}
	}

	/// <summary>
	/// Exposes PSS padding parameters for RSA public key. 
	/// </summary>
	public TElRSAPSSSignParameters PSSParams
	{
		get
		{
			// Filled by ReadSubjectPublicKeyInfo only when the key parameters are PSS parameters.
			return FPSSParams;
		}
	}

	/// <summary>
	/// Exposes OAEP padding parameters for RSA public key. 
	/// </summary>
	public TElRSAOAEPEncryptionParameters OAEPParams
	{
		get
		{
			// Filled by ReadSubjectPublicKeyInfo only when the key parameters are OAEP parameters.
			return FOAEPParams;
		}
	}

	/// <summary>
	/// Exposes EC parameters for the certificate's public key. 
	/// </summary>
	public TElECParameters ECParams
	{
		get
		{
			// Filled by ReadSubjectPublicKeyInfo only when the key parameters are EC parameters.
			return FECParams;
		}
	}

	/// <summary>
	/// Exposes the Validity.NotBefore field. 
	/// </summary>
	public System.DateTime ValidFrom
	{
		get
		{
			return GetValidFrom();
		}
		set
		{
			SetValidFrom(value);
		}
	}

	/// <summary>
	/// Exposes the Validity.NotAfter field. 
	/// </summary>
	public System.DateTime ValidTo
	{
		get
		{
			return GetValidTo();
		}
		set
		{
			SetValidTo(value);
		}
	}

	/// <summary>
	/// Use this property to associate certificate to certificate storage.
	/// </summary>
	public int BelongsTo
	{
		get
		{
			return FBelongsTo;
		}

		set
		{
			FBelongsTo = value;
		}
	}

	/// <summary>
	/// Provides access to the platform-dependent certificate handle.
	/// </summary>
	public System.IntPtr CertHandle
	{
		get
		{
			return GetCertHandle();
		}
		set
		{
			SetCertHandle(value);
		}
	}

	/// <summary>
	/// Exposes the IssuerUniqueID field.
	/// </summary>
	public byte[] IssuerUniqueID
	{
		get
		{
			return GetIssuerUniqueID();
		}
	}

	/// <summary>
	/// Exposes the SubjectUniqueID property.
	/// </summary>
	public byte[] SubjectUniqueID
	{
		get
		{
			return GetSubjectUniqueID();
		}
	}

	/// <summary>
	/// Exposes the algorithm used for public key encryption.
	/// </summary>
	public int PublicKeyAlgorithm
	{
		get
		{
			return GetPublicKeyAlgorithm();
		}
	}

	/// <summary>
	/// Specifies whether a private key is present in the certificate.
	/// </summary>
	public bool PrivateKeyExists
	{
		get
		{
			return GetPrivateKeyExists();
		}
	}

	/// <summary>
	/// Indicates whether a private key can be extracted.
	/// </summary>
	public bool PrivateKeyExtractable
	{
		get
		{
			return GetPrivateKeyExtractable();
		}
	}

	/// <summary>
	/// Specifies whether a certificate is a CA certificate.
	/// </summary>
	public bool CAAvailable
	{
		get
		{
			return FCAAvailable;
		}
		set
		{
			FCAAvailable = value;
		}
	}

	/// <summary>
	/// Checks whether the certificate is self-signed.
	/// </summary>
	public bool SelfSigned
	{
		get
		{
			return GetCertificateSelfSigned();
		}
	}

	/// <summary>
	/// Exposes the common issuer name fields in a parsed form.
	/// </summary>
	public TName IssuerName
	{
		get
		{
			return FIssuerName;
		}
	}

	/// <summary>
	/// Exposes the common Subject fields in a parsed form.
	/// </summary>
	public TName SubjectName
	{
		get
		{
			return FSubjectName;
		}
	}

	/// <summary>
	/// Exposes the issuer name fields in a parsed form.
	/// </summary>
	public SBRDN.TElRelativeDistinguishedName IssuerRDN
	{
		get
		{
			return FIssuerRDN;
		}
	}

	/// <summary>
	/// Exposes the subject name fields in a parsed form.
	/// </summary>
	public SBRDN.TElRelativeDistinguishedName SubjectRDN
	{
		get
		{
			return FSubjectRDN;
		}
	}

	/// <summary>
	/// Exposes the certificate extensions found in the certificate and allows to add
	/// new extensions.
	/// </summary>
	public SBX509Ext.TElCertificateExtensions Extensions
	{
		get
		{
			return FCertificateExtensions;
		}
	}

	/// <summary>
	/// Specifies the certificate storage, if any, currently associated with the certificate.
	/// </summary>
	public TElBaseCertStorage CertStorage
	{
		get
		{
			return FCertStorage;
		}
		set
		{
			FCertStorage = value;
		}
	}

	/// <summary>
	/// Contains the certificate name in the associated storage.
	/// </summary>
	public string StorageName
	{
		get
		{
			return FStorageName;
		}
		set
		{
			FStorageName = value;
		}
	}

	public bool PreserveKeyMaterial
	{
		get
		{
			return FPreserveKeyMaterial;
		}
		set
		{
			FPreserveKeyMaterial = value;
		}
	}

	/// <summary>
	/// Indicates whether a public key is capable for encryption.
	/// </summary>
	public bool CanEncrypt
	{
		get
		{
			return GetCanEncrypt();
		}
	}

	/// <summary>
	/// Indicates whether a public key is capable for signature verification.
	/// </summary>
	public bool CanSign
	{
		get
		{
			return GetCanSign();
		}
	}

	public bool StrictMode
	{
		get
		{
			return FStrictMode;
		}

		set
		{
			FStrictMode = value;
		}
	}

	/// <summary>
	/// Determines if string data in the certificate is to be published in UTF8 string
	/// form. 
	/// </summary>
	public bool UseUTF8
	{
		get
		{
			// Consulted by WriteIssuer and WriteSubject for every attribute except email, and for
			// parsed entries only when their stored tag is 0.
			return FUseUTF8;
		}
		set
		{
			FUseUTF8 = value;
		}
	}

	/// <summary>
	/// Specifies the chain, of which this certificate is an integral part.
	/// </summary>
	public TElX509CertificateChain Chain
	{
		get
		{
			return FChain;
		}
	}

	/// <summary>
	/// Contains a reference to the public key material.
	/// </summary>
	public SBPublicKeyCrypto.TElPublicKeyMaterial KeyMaterial
	{
		get
		{
			return FKeyMaterial;
		}
	}

	public bool NegativeSerial
	{
		get
		{
			return FNegativeSerial;
		}
	}

	public SBCryptoProv.TElCustomCryptoProvider CryptoProvider
	{
		get
		{
			return FCryptoProvider;
		}
		set
		{
			FCryptoProvider = value;
		}
	}
	} // class TElX509Certificate
} // namespace SBX509
