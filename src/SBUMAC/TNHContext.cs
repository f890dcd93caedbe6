/*
 * Working-state struct; copies share its arrays, because only the references are copied.
 */
using System;

namespace SBUMAC {
internal struct TNHContext
{
	internal  byte[] NH_Key;
	
	internal  byte[] Data;
	
	internal  Int32 Next_Data_Empty;
	
	internal  Int32 Bytes_Hashed;
	
	internal  UInt64[] State;
}
}
