namespace SBBzip2
{
	using System;
	using SBPublicKeyCert;
	using SBX509;
	using SBCryptoProv;
	using SBUtils;
	using SBSPKINegotiation;
	using SBSSLConstants;
	using SBAlgorithmIdentifier;
	using SBHMAC;
	using SBConstants;
	using SBPKCS11;
	using SBMessages;
	using SBSPKINegotiation_ASN1;
	using SBPKCS7Utils;
	using SBRSA;
	using SBASN1Tree;
	using SBASN1;
	using SBCRL;
	using SBMIME;
	using SBStrUtils;
	using SBASN1Template;
	using SBX509Ext;
	using SBCustomCertStorage;
	using SBXMLReader;
	using SBVariantConv;
	using SBWinCrypt;
	using SBWinCertStorage;
	using SBMD5;
	using SBSymmetricCrypto;
	using SBIDEA;
	using SBRC2;
	using SBRC4;
	using SBRC;
	using SBBlowfish;
	using SBDES;
	using SBRandom;
	using SBStructUtils;
	using SysUtils;
	using SBMath;
	using SBXMLDefs;
	using SBCMSUtils;
	using SBCMS;
	using Classes;
	using SBBzip2Utils;
	
	//type
	
	public class EElBzip2Error : System.Exception
	{
		public EElBzip2Error() : base()
		{
		}
		
		/// <summary>
		/// Plain exception type carrying only a message and an optional inner cause.
		/// </summary>
		public EElBzip2Error(string message) : base(message)
		{
		}
		
		public EElBzip2Error(string message, System.Exception innerException) : base(message, innerException)
		{
		}
	}
}
