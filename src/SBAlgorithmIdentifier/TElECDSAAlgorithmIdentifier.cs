/*
 * Describes an ECDSA signature algorithm identifier and keeps its hash algorithm in step with its
 * OID. Setting the OID derives the hash from the algorithm code, and setting the hash picks the
 * matching code, so either one can be set first. LoadParameters and SaveParameters read and write
 * the parameters element at index 1 of the identifier tag. That element is a hash OID for the
 * specified-hash OID and NULL for the other OIDs. CheckAlgorithmOID lists the seven OIDs this
 * class accepts, and the identifier always reports itself as a signature algorithm only.
 */
using System.Runtime.InteropServices;
using SBASN1Tree;

namespace SBAlgorithmIdentifier
{
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
public class TElECDSAAlgorithmIdentifier : TElAlgorithmIdentifier
{
	/// <summary>
	/// Hash algorithm code. It is set from the OID, from the parameters or through the
	/// HashAlgorithm setter, and Assign copies it.
	/// </summary>
	internal int FHashAlgorithm;
	
	/// <summary>
	/// Only the specified-hash OID needs parameters. Field 1 must be either a bare OID or a
	/// SEQUENCE holding exactly one OID, and that OID gives the hash. For other OIDs the parameters
	/// may be absent, and when there are exactly two fields the second must be NULL.
	/// </summary>
	internal override void LoadParameters(TElASN1ConstrainedTag Tag)
	{
      if (SBUtils.__Global.CompareContent(FAlgorithmOID, SBConstants.__Global.SB_OID_ECDSA_SPECIFIED)) 
      {
	      // Fewer than two fields means there are no parameters at all, which the specified-hash
	      // form cannot accept.
	      if (Tag.Count < 2)
          throw new EElAlgorithmIdentifierError("Invalid algorithm identifier parameters");
        if (Tag.GetField(1).CheckType(SBASN1.__Global.SB_ASN1_OBJECT, false))
          FHashAlgorithm = SBUtils.__Global.GetHashAlgorithmByOID(((TElASN1SimpleTag)(Tag.GetField(1))).Content);
        else if (Tag.GetField(1).CheckType(SBASN1.__Global.SB_ASN1_SEQUENCE, true) && ((TElASN1ConstrainedTag)(Tag.GetField(1))).Count == 1 && ((TElASN1ConstrainedTag)(Tag.GetField(1))).GetField(0).CheckType(SBASN1.__Global.SB_ASN1_OBJECT, false))
          FHashAlgorithm = SBUtils.__Global.GetHashAlgorithmByOID(((TElASN1SimpleTag)(((TElASN1ConstrainedTag)(Tag.GetField(1))).GetField(0))).Content);
        else
          throw new EElAlgorithmIdentifierError("Invalid algorithm identifier parameters");
			} 
      else if (Tag.Count == 2 && !Tag.GetField(1).CheckType(SBASN1.__Global.SB_ASN1_NULL, false))
				throw new EElAlgorithmIdentifierError("Invalid algorithm identifier parameters");
	}
	
	/// <summary>
	/// Assumes Tag holds only the OID at field 0, so the field added here becomes index 1, as the
	/// later GetField(1) calls expect.
	/// </summary>
	internal override void SaveParameters(TElASN1ConstrainedTag Tag)
	{
      if (SBUtils.__Global.CompareContent(FAlgorithmOID, SBConstants.__Global.SB_OID_ECDSA_SPECIFIED))
      {
        // The parameter is a HashAlgorithm SEQUENCE (RFC 3279), which ReadAlgorithmIdentifier requires.
        Tag.AddField(true);
        Tag.GetField(1).TagId = SBASN1.__Global.SB_ASN1_SEQUENCE;
        ((TElASN1ConstrainedTag)(Tag.GetField(1))).AddField(false);
        ((TElASN1ConstrainedTag)(Tag.GetField(1))).GetField(0).TagId = SBASN1.__Global.SB_ASN1_OBJECT;
        ((TElASN1SimpleTag)(((TElASN1ConstrainedTag)(Tag.GetField(1))).GetField(0))).Content = SBUtils.__Global.GetOIDByHashAlgorithm(FHashAlgorithm);
      } 
      else 
      {
        // Other ECDSA OIDs get an explicit NULL parameter, which LoadParameters accepts when it
        // reads it back.
        Tag.AddField(false);
			  Tag.GetField(1).TagId = SBASN1.__Global.SB_ASN1_NULL;
      }
	}
	
	/// <summary>
	/// The match is by content, so any byte array equal to one of the seven listed OIDs passes.
	/// </summary>
	internal override bool CheckAlgorithmOID(byte[] OID)
	{
      return SBUtils.__Global.CompareContent(OID, SBConstants.__Global.SB_OID_ECDSA_SHA1) ||
        SBUtils.__Global.CompareContent(OID, SBConstants.__Global.SB_OID_ECDSA_SHA224) ||
        SBUtils.__Global.CompareContent(OID, SBConstants.__Global.SB_OID_ECDSA_SHA256) ||
        SBUtils.__Global.CompareContent(OID, SBConstants.__Global.SB_OID_ECDSA_SHA384) ||
        SBUtils.__Global.CompareContent(OID, SBConstants.__Global.SB_OID_ECDSA_SHA512) ||
        SBUtils.__Global.CompareContent(OID, SBConstants.__Global.SB_OID_ECDSA_RECOMMENDED) ||
        SBUtils.__Global.CompareContent(OID, SBConstants.__Global.SB_OID_ECDSA_SPECIFIED);
	}
	
	/// <summary>
	/// The base setter runs first so that Algorithm reflects the new OID before the switch reads
	/// it. Codes 15 and 22 both give SHA-1, codes 17 to 20 give SHA-224 through SHA-512, and any
	/// other code leaves the hash unknown.
	/// </summary>
	internal override void SetAlgorithmOID(byte[] Value)
	{
		base.SetAlgorithmOID(Value);
        switch (Algorithm)
        {
            case 15:
                FHashAlgorithm = SBConstants.__Global.SB_ALGORITHM_DGST_SHA1;
                break;
            case 17:
                FHashAlgorithm = SBConstants.__Global.SB_ALGORITHM_DGST_SHA224;
                break;
            case 18:
                FHashAlgorithm = SBConstants.__Global.SB_ALGORITHM_DGST_SHA256;
                break;
            case 19:
                FHashAlgorithm = SBConstants.__Global.SB_ALGORITHM_DGST_SHA384;
                break;
            case 20:
                FHashAlgorithm = SBConstants.__Global.SB_ALGORITHM_DGST_SHA512;
                break;
            case 22:
                FHashAlgorithm = SBConstants.__Global.SB_ALGORITHM_DGST_SHA1;
                break;
            default:
                FHashAlgorithm = SBConstants.__Global.SB_ALGORITHM_UNKNOWN;
                break;
        }
	}
	
  /// <summary>
  /// Unless Algorithm is 22, the algorithm code follows the hash; for example, SHA-256 sets
  /// Algorithm to 18. A hash outside SHA-1 to SHA-512 is replaced by SHA-1, and the OID is reset to
  /// the SHA-1 ECDSA OID. When Algorithm is 22, only the hash is stored.
  /// </summary>
  internal void SetHashAlgorithm(int Value)
  {
      FHashAlgorithm = Value;
      if (Algorithm != 22)
        switch (FHashAlgorithm)
        {
          case SBConstants.__Global.SB_ALGORITHM_DGST_SHA1:
              Algorithm = 15;
              break;
          case SBConstants.__Global.SB_ALGORITHM_DGST_SHA224:
              Algorithm = 17;
              break;
          case SBConstants.__Global.SB_ALGORITHM_DGST_SHA256:
              Algorithm = 18;
              break;
          case SBConstants.__Global.SB_ALGORITHM_DGST_SHA384:
              Algorithm = 19;
              break;
          case SBConstants.__Global.SB_ALGORITHM_DGST_SHA512:
              Algorithm = 20;
              break;
          default:
              FHashAlgorithm = SBConstants.__Global.SB_ALGORITHM_DGST_SHA1;
              AlgorithmOID = (byte[])(SBConstants.__Global.SB_OID_ECDSA_SHA1);
              break;
        }
  }
  
  internal override bool GetIsSignatureAlgorithm()
  {
      return true;
  }
  
  internal override bool GetIsPublicKeyAlgorithm()
  {
      return false;
  }
  
  internal override bool GetIsEncryptionAlgorithm()
  {
      return false;
  }
  
  /// <summary>
  /// The signature's hash is the same value that the HashAlgorithm property reports.
  /// </summary>
  internal override int GetSignatureHashAlgorithm()
  {
      return HashAlgorithm;
  }

  /// <summary>
  /// Starts as ECDSA with SHA-1. The hash is also set directly, so it holds SHA-1 whatever the OID
  /// setter does.
  /// </summary>
  public TElECDSAAlgorithmIdentifier() : base()
  {
      AlgorithmOID = (byte[])(SBConstants.__Global.SB_OID_ECDSA_SHA1);
      FHashAlgorithm = SBConstants.__Global.SB_ALGORITHM_DGST_SHA1;
  }
  
  /// <summary>
  /// Copies the base state and then the hash code. A source that is not an ECDSA identifier raises
  /// EElAlgorithmIdentifierError.
  /// </summary>
  public override void Assign(TElAlgorithmIdentifier Source)
  {
      base.Assign(Source);
      if (!(Source is TElECDSAAlgorithmIdentifier))
        throw new EElAlgorithmIdentifierError("Invalid algorithm identifier");
      FHashAlgorithm = ((TElECDSAAlgorithmIdentifier)(Source)).FHashAlgorithm;
  }
  
  public int HashAlgorithm
	{
		get { return FHashAlgorithm; }
		// Writes go through SetHashAlgorithm, so they may also change Algorithm or the OID.
		set { SetHashAlgorithm(value); }
	}
}
}
