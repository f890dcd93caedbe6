
/*
 * Value type with a single cbSize field, which by CryptoAPI convention holds the structure's size
 * in bytes.
 */
namespace SBWinCrypt
{
public struct _CERT_SYSTEM_STORE_INFO 
{
  public uint cbSize;
}
}
