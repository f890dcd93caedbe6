/*
 * Holds the parts of a PKCS #7 digested-data structure: version, digest algorithm OID and its
 * parameters, the content and its digest. Each property reads or stores its field directly, with
 * no checking, so an array passed to a setter is kept by reference.
 */
using System.Runtime.InteropServices;

namespace SBPKCS7
{
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
public class TElPKCS7DigestedData
{
  internal int FVersion;
  internal byte[] FDigestAlgorithm;
  internal byte[] FDigestAlgorithmParams;
  internal byte[] FContent;
  internal byte[] FDigest;

  public byte[] DigestAlgorithm
  {
      get { return FDigestAlgorithm; }
      set { FDigestAlgorithm = value; }
  }

  public byte[] DigestAlgorithmParams
  {
      get { return FDigestAlgorithmParams; }
      set { FDigestAlgorithmParams = value; }
  }

  public byte[] Content
  {
      get { return FContent; }
      set { FContent = value; }
  }

  public byte[] Digest
  {
	  get { return FDigest; }
	  set { FDigest = value; }
  }

  public int Version
  {
      get { return FVersion; }
      set { FVersion = value; }
  }
}
}
