/*
 * Reads one file, asks TElPEMProcessor whether it holds PEM, and passes either the decoded block
 * or the raw bytes to TElASN1ConstrainedTag for parsing. Print then walks the resulting tree
 * recursively. The exit code is 2 for bad usage, 1 for a decode or parse failure and 0 for
 * success.
 */
using System;
using System.IO;
using SBASN1Tree;
using SBPEM;

// Prints the ASN.1 tag tree of a DER or PEM file: one line per tag with its tag number, offset
// and size, indented by depth.
class Program
{
	static int Main(string[] args)
	{
		if ( args.Length != 1 )
		{
			Console.Error.WriteLine("usage: dotnet run --project examples/Example -- FILE");
			return 2;
		}
		byte[] Data = File.ReadAllBytes(args[0]);
		byte[] Der = null;
		using (TElPEMProcessor Pem = new TElPEMProcessor())
		{
			// PEMDecode fills Der only on success; the NOT_PEM result sends the file bytes on
			// unchanged as DER.
			int Res = Pem.PEMDecode(Data, ref Der);
			if ( Res == SBPEM.__Global.PEM_DECODE_RESULT_OK )
				Console.WriteLine("PEM block: " + Pem.Header);
			else if ( Res == SBPEM.__Global.PEM_DECODE_RESULT_NOT_PEM )
				Der = Data;
			else
			{
				Console.WriteLine(args[0] + ": PEM data could not be decoded (error " + Res + ")");
				return 1;
			}
		}
		using (TElASN1ConstrainedTag Root = new TElASN1ConstrainedTag())
		{
			// The root holds the top-level elements as children and is not itself printed, so
			// Print starts at depth 0 with them.
			if ( ! Root.LoadFromBuffer(Der) )
			{
				Console.WriteLine(args[0] + ": neither PEM nor DER");
				return 1;
			}
			Print(Root, 0);
		}
		return 0;
	}
	
	static void Print(TElASN1ConstrainedTag Tag, int Depth)
	{
		for (int i = 0; i < Tag.Count; i++)
		{
			TElASN1CustomTag Field = Tag.GetField(i);
			// TagId is the whole identifier byte, so a SEQUENCE prints as 0x30. TagOffset counts
			// from the start of Der, which for PEM input is the decoded block rather than the
			// file.
			Console.WriteLine("{0}tag 0x{1:X2}  offset {2}  size {3}", new string(' ', Depth * 2), Field.TagId, Field.TagOffset, Field.TagSize);
			if ( Field.IsConstrained )
				Print((TElASN1ConstrainedTag) Field, Depth + 1);
		}
	}
}
