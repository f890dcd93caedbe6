/*
 * Acts as a movable cursor over a shared TSBDataArray. Every read and write is indexed relative to
 * Offset, so advancing Offset shifts all later accesses without touching the data.
 */
namespace SBBzip2Utils
{
	public class TSBArrayPointer
	{
		private TSBDataArray FBase;
		private int FOffset;

		public TSBArrayPointer(TSBDataArray Base, string ParentName)
		{
			FBase = Base;
		}

		public int Offset
		{
			get { return FOffset; }
			set { FOffset = value; }
		}

		public int GetData(int Index)
		{
			return FBase.GetArrayData(FOffset + Index);
		}

		public void SetData(int Data, int Index)
		{
			FBase.SetArrayData(Data, FOffset + Index);
		}

		public int GetAtPtr()
		{
			return FBase.GetArrayData(FOffset);
		}

		public void SetAtPtr(int Data)
		{
			FBase.SetArrayData(Data, FOffset);
		}
	}
}
