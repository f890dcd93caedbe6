/*
 * Holds two tags, each as a type code, a size and a new byte array of that size filled from the
 * given tag by Move.
 */
namespace SBASN1
{
	internal class TTypeEqu
	{
		public short TagType1, TagType2;
		public byte[] Tag1, Tag2;
		public int TagSize1, TagSize2;

		public TTypeEqu(short aTagType1, byte[] aTag1, int aTagSize1, short aTagType2, byte[] aTag2, int aTagSize2)
		{
			TagType1 = aTagType1;
			TagType2 = aTagType2;
			TagSize1 = aTagSize1;
			TagSize2 = aTagSize2;
			Tag1 = new byte[TagSize1];
			Tag2 = new byte[TagSize2];
			SBUtils.__Global.Move(aTag1, 0, Tag1, 0, TagSize1);
			SBUtils.__Global.Move(aTag2, 0, Tag2, 0, TagSize2);
		}
	}
}
