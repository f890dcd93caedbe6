/*
 * Decodes a basic constraints extension value into a CA flag and a path length limit. SetValue
 * parses the ASN.1 bytes after handing them to the base class. GetOID returns a fixed OID, and
 * SetOID ignores its input.
 */
using SBASN1Tree;


namespace SBX509Ext
{
	public class TElBasicConstraintsExtension : TElCustomExtension
	{
		protected internal bool FCA;

		protected internal int FPathLenConstraint;

		protected internal override void Clear()
		{
			FCA = false;
			FPathLenConstraint = 0;
		}

		protected internal override byte[] GetOID()
		{
			return (byte[])__Global.SB_CERT_OID_BASIC_CONSTRAINTS;
		}

		protected internal override void SetOID(byte[] Value)
		{
		}

		protected internal override void SetValue(byte[] Value)
		{
			// The fields are reset before parsing so that missing elements keep their defaults; a
			// malformed value raises the invalid-extension error.
			base.SetValue(Value);
			FCA = false;
			FPathLenConstraint = 0;
			TElASN1ConstrainedTag Tag = new TElASN1ConstrainedTag();
			try
			{
				if (Tag.LoadFromBuffer(Value))
					if ((Tag.Count == 1) && Tag.GetField(0).CheckType(SBASN1.__Global.SB_ASN1_SEQUENCE, true))
					{
						int I = 0;
						byte[] Data;
						if ((((TElASN1ConstrainedTag)(Tag.GetField(0))).Count > I) && ((TElASN1ConstrainedTag)(Tag.GetField(0))).GetField(I).CheckType(SBASN1.__Global.SB_ASN1_BOOLEAN, false))
						{
							Data = ((TElASN1SimpleTag)(((TElASN1ConstrainedTag)(Tag.GetField(0)))).GetField(I)).Content;
							// CA is true only when the BOOLEAN's first content byte is 0xFF.
							FCA = ((((Data != null ? Data.Length : 0) > 0) && (Data[0] ==  0xFF)));
							I++;
						}
						else
							FCA = false;
						// The INTEGER is read at index 0 when the BOOLEAN is absent and at index 1
						// when it is present. Without an INTEGER the limit becomes -1, whereas
						// Clear sets it to 0.
						if ((((TElASN1ConstrainedTag)(Tag.GetField(0))).Count > I) && ((TElASN1ConstrainedTag)(Tag.GetField(0))).GetField(I).CheckType(SBASN1.__Global.SB_ASN1_INTEGER, false))
						{
							Data = ((TElASN1SimpleTag)(((TElASN1ConstrainedTag)(Tag.GetField(0)))).GetField(I)).Content;
							FPathLenConstraint = 0;
							// Reads the INTEGER big-endian, starting from its last byte, and uses
							// at most four bytes: content 01 02 gives 0x02, then 0x01 shifted left
							// by 8, for a total of 258.
							for (int i = (Data != null ? Data.Length : 0), j = 0; !((i <= 0) || (j >= 4)); i --, j ++)
								FPathLenConstraint |= Data[i - 1] << (j * 8);
						}
						else
							FPathLenConstraint = -1;
					}
					else
						RaiseInvalidExtensionError();
				else
					RaiseInvalidExtensionError();
			}
			finally
			{
				object Obj = Tag;
				SBUtils.__Global.FreeAndNil(ref Obj);
				Tag = Obj as TElASN1ConstrainedTag;
			}
		}

		public bool CA { get { return FCA; } set { FCA = value; } }

		public int PathLenConstraint { get { return FPathLenConstraint; } set { FPathLenConstraint = value; } }

		public TElBasicConstraintsExtension() : base() {}
	}
}
