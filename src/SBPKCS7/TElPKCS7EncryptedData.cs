using System;
using System.Runtime.InteropServices;

namespace SBPKCS7 {
[StructLayout(LayoutKind.Auto, CharSet=CharSet.Auto)]
public class TElPKCS7EncryptedData : IDisposable
{
	
	internal  int FVersion;
	
	internal  TElPKCS7EncryptedContent FEncryptedContent;
	
	internal  bool FDisposed;
	
	///  <summary>
	///   The version of the encrypted data structure.
	///   </summary>
	
	public int Version
	{
		get
		{
			return FVersion;
		}
		set { FVersion = value; }
	}
	
	///  <summary>
	///   Contains the encrypted content and the information about the algorithms.
	///   </summary>
	
	public TElPKCS7EncryptedContent EncryptedContent
	{
		get
		{
			return FEncryptedContent;
		}
	}
	
	/// <summary>
	/// The content object is owned by this instance and freed by Dispose.
	/// </summary>
	public TElPKCS7EncryptedData()
	{
		FEncryptedContent = new TElPKCS7EncryptedContent();
		FDisposed = false;
	}
	
	/// <summary>
	/// Frees the encrypted content once. Later calls do nothing because FDisposed stays true, and
	/// EncryptedContent is null after that.
	/// </summary>
	public virtual void Dispose()
	{
		if (!FDisposed)
		{
			object tempRefObject = FEncryptedContent;
			SBUtils.Unit.FreeAndNil(ref tempRefObject);
			FEncryptedContent = tempRefObject as TElPKCS7EncryptedContent;
			FDisposed = true;
		}
	}
}
}
