/*
 * Presents a TSBArrayPointer as holding uint values. Each accessor casts between uint and the base
 * int storage. In an unchecked context this keeps the bit pattern, so values above int.MaxValue
 * round-trip unchanged.
 */
namespace SBBzip2Utils
{
	public class TSBUInt32ArrayPointer : TSBArrayPointer
	{
		public void  SetData(uint Data, int Index)
		{
			base.SetData((int) Data, Index);
		}
		
		public uint GetData(int Index)
		{
			uint Result;
			
			Result = (uint) base.GetData(Index);
			return Result;
		}
		
		public uint GetAtPtr()
		{
			uint Result;
			
			Result = (uint) base.GetAtPtr();
			return Result;
		}
		
		public void  SetAtPtr(uint Data)
		{
			base.SetAtPtr((int) Data);
		}
		
		public TSBUInt32ArrayPointer(TSBDataArray Base, string ParentName) : base(Base, ParentName)
		{
		}
	}
}
