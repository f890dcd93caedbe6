namespace SBPEM
{
	using System;
	using System.Security.Cryptography;
	using System.Text;
	
	public class __Global
	{
		public const int PEM_DECODE_RESULT_OK = 0;
		public const int PEM_DECODE_RESULT_INVALID_FORMAT = 7425;
		public const int PEM_DECODE_RESULT_NOT_PEM = 7426;
		public const int PEM_DECODE_RESULT_NOT_ENOUGH_SPACE = 7427;
		public const int PEM_DECODE_RESULT_INVALID_PASSPHRASE = 7428;
		public const int PEM_DECODE_RESULT_UNKNOWN_CIPHER = 7429;
		
		/// <summary>
		/// OpenSSL's key derivation (EVP_BytesToKey with MD5, one round): the key is
		/// MD5(pass|salt), then MD5(previous|pass|salt) and so on, cut to KeyLen; the salt is the
		/// first 8 bytes of the IV.
		/// </summary>
		static byte[] DeriveKey(string Passphrase, byte[] IV, int KeyLen)
		{
			byte[] Pass = Encoding.UTF8.GetBytes(Passphrase ?? "");
			byte[] Key = new byte[KeyLen];
			byte[] D = new byte[0];
			for (int Pos = 0; Pos < KeyLen; Pos += D.Length)
			{
				byte[] Input = new byte[D.Length + Pass.Length + 8];
				D.CopyTo(Input, 0);
				Pass.CopyTo(Input, D.Length);
				Array.Copy(IV, 0, Input, D.Length + Pass.Length, 8);
				D = MD5.HashData(Input);
				Array.Copy(D, 0, Key, Pos, Math.Min(D.Length, KeyLen - Pos));
			}
			return Key;
		}
		
		/// <summary>
		/// The CBC cipher named in a DEK-Info line with its key length, or null.
		/// </summary>
		static SymmetricAlgorithm CreateCipher(string Name, out int KeyLen)
		{
			KeyLen = 0;
			switch (Name.ToUpperInvariant())
			{
				case "DES-EDE3-CBC":
					KeyLen = 24;
					return TripleDES.Create();
				case "DES-CBC":
					KeyLen = 8;
					return DES.Create();
				case "AES-128-CBC":
					KeyLen = 16;
					return Aes.Create();
				case "AES-192-CBC":
					KeyLen = 24;
					return Aes.Create();
				case "AES-256-CBC":
					KeyLen = 32;
					return Aes.Create();
			}
			return null;
		}
		
		/// <summary>
		/// Writes InBuffer as a PEM block labelled Header, encrypted with DES-EDE3-CBC under
		/// Passphrase when Encrypt is set. OutSize below zero allocates OutBuffer; a smaller
		/// OutSize than needed gives false with OutSize set to the need.
		/// </summary>
		public static bool Encode(byte[] InBuffer, ref byte[] OutBuffer, ref int OutSize, string Header, bool Encrypt, string Passphrase)
		{
			byte[] Data = InBuffer ?? new byte[0];
			StringBuilder S = new StringBuilder();
			S.Append("-----BEGIN ").Append(Header).Append("-----\n");
			if ( Encrypt )
			{
				byte[] IV = RandomNumberGenerator.GetBytes(8);
				using (TripleDES Cipher = TripleDES.Create())
				{
					Cipher.Key = DeriveKey(Passphrase, IV, 24);
					Data = Cipher.EncryptCbc(Data, IV, PaddingMode.PKCS7);
				}
				S.Append("Proc-Type: 4,ENCRYPTED\nDEK-Info: DES-EDE3-CBC,").Append(Convert.ToHexString(IV)).Append("\n\n");
			}
			string B64 = Convert.ToBase64String(Data);
			for (int i = 0; i < B64.Length; i += 64)
				S.Append(B64, i, Math.Min(64, B64.Length - i)).Append('\n');
			S.Append("-----END ").Append(Header).Append("-----\n");
			byte[] Result = Encoding.ASCII.GetBytes(S.ToString());
			if ( OutSize < 0 )
			{
				OutBuffer = Result;
				OutSize = Result.Length;
				return true;
			}
			if ( OutSize < Result.Length )
			{
				OutSize = Result.Length;
				return false;
			}
			OutSize = Result.Length;
			if ( (OutBuffer == null ? 0 : OutBuffer.Length) < OutSize )
				OutBuffer = new byte[OutSize];
			Result.CopyTo(OutBuffer, 0);
			return true;
		}
		
		/// <summary>
		/// Decodes the first PEM block of InBuffer, decrypting it with Passphrase if its headers
		/// say so, and returns its label in Header. Returns 0, or 7427 with OutSize set to the
		/// exact decoded length when OutSize is smaller, or another PEM_DECODE_RESULT code.
		/// </summary>
		public static int Decode(byte[] InBuffer, ref byte[] OutBuffer, string Passphrase, ref int OutSize, ref string Header)
		{
			string Text = Encoding.Latin1.GetString(InBuffer ?? new byte[0]);
			int Begin = Text.IndexOf("-----BEGIN ");
			if ( Begin < 0 )
				return PEM_DECODE_RESULT_NOT_PEM;
			Begin += 11;
			int LabelEnd = Text.IndexOf("-----", Begin);
			int End = LabelEnd < 0 ? -1 : Text.IndexOf("-----END ", LabelEnd + 5);
			if ( End < 0 )
				return PEM_DECODE_RESULT_INVALID_FORMAT;
			string Label = Text.Substring(Begin, LabelEnd - Begin);
			string DEKInfo = null;
			StringBuilder B64 = new StringBuilder();
			foreach (string Line in Text.Substring(LabelEnd + 5, End - LabelEnd - 5).Split('\n'))
			{
				int Colon = Line.IndexOf(':');
				if ( Colon < 0 )
					B64.Append(Line.Trim());
				else if ( Line.Substring(0, Colon).Trim().Equals("DEK-Info", StringComparison.OrdinalIgnoreCase) )
					DEKInfo = Line.Substring(Colon + 1).Trim();
			}
			byte[] Data;
			try
			{
				Data = Convert.FromBase64String(B64.ToString());
			}
			catch (FormatException)
			{
				return PEM_DECODE_RESULT_INVALID_FORMAT;
			}
			if ( DEKInfo != null )
			{
				string[] Parts = DEKInfo.Split(',');
				int KeyLen;
				using (SymmetricAlgorithm Cipher = CreateCipher(Parts[0].Trim(), out KeyLen))
				{
					if ( ( Cipher == null ) || ( Parts.Length != 2 ) )
						return PEM_DECODE_RESULT_UNKNOWN_CIPHER;
					try
					{
						byte[] IV = Convert.FromHexString(Parts[1].Trim());
						Cipher.Key = DeriveKey(Passphrase, IV, KeyLen);
						Data = Cipher.DecryptCbc(Data, IV, PaddingMode.PKCS7);
					}
					catch (FormatException)
					{
						return PEM_DECODE_RESULT_INVALID_FORMAT;
					}
					catch (CryptographicException)
					{
						return PEM_DECODE_RESULT_INVALID_PASSPHRASE;
					}
				}
			}
			Header = Label;
			if ( OutSize < Data.Length )
			{
				OutSize = Data.Length;
				return PEM_DECODE_RESULT_NOT_ENOUGH_SPACE;
			}
			OutSize = Data.Length;
			if ( (OutBuffer == null ? 0 : OutBuffer.Length) < OutSize )
				OutBuffer = new byte[OutSize];
			Data.CopyTo(OutBuffer, 0);
			return PEM_DECODE_RESULT_OK;
		}
		
		static bool IsBase64Char(int C, ref bool HasData)
		{
			if ( ( C >= 'A' && C <= 'Z' ) || ( C >= 'a' && C <= 'z' ) || ( C >= '0' && C <= '9' ) || C == '+' || C == '/' )
				HasData = true;
			else if ( C != '=' && C != ' ' && C != '\t' && C != '\r' && C != '\n' )
				return false;
			return true;
		}
		
		/// <summary>
		/// True when Buffer holds only base64 characters, padding and white space, with at least
		/// one data character; PEM armour and binary DER give false.
		/// </summary>
		public static bool IsBase64Sequence(byte[] Buffer)
		{
			bool HasData = false;
			foreach (byte C in Buffer ?? new byte[0])
				if ( ! IsBase64Char(C, ref HasData) )
					return false;
			return HasData;
		}
		
		/// <summary>
		/// The same test on UTF-16LE text, with or without the FF FE byte order mark.
		/// </summary>
		public static bool IsBase64UnicodeSequence(byte[] Buffer)
		{
			int Len = Buffer == null ? 0 : Buffer.Length;
			if ( ( Len % 2 ) != 0 )
				return false;
			int i = ( Len >= 2 && Buffer[0] == 0xFF && Buffer[1] == 0xFE ) ? 2 : 0;
			bool HasData = false;
			for (; i < Len; i += 2)
				if ( ( Buffer[i + 1] != 0 ) || ! IsBase64Char(Buffer[i], ref HasData) )
					return false;
			return HasData;
		}
		
		public static void  RaisePEMError(int ErrorCode)
		{
			string Message;
			switch (ErrorCode)
			{
				case PEM_DECODE_RESULT_INVALID_FORMAT: Message = "Invalid PEM format"; break;
				case PEM_DECODE_RESULT_NOT_PEM: Message = "No PEM data found"; break;
				case PEM_DECODE_RESULT_NOT_ENOUGH_SPACE: Message = "Output buffer too small"; break;
				case PEM_DECODE_RESULT_INVALID_PASSPHRASE: Message = "Invalid passphrase"; break;
				case PEM_DECODE_RESULT_UNKNOWN_CIPHER: Message = "Unsupported PEM cipher"; break;
				default: Message = "PEM error"; break;
			}
			throw new EElPEMError(Message + " (" + ErrorCode + ")", ErrorCode);
		}
	}
}
