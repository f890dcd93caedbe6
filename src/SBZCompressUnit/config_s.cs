/*
 * Four 16-bit tuning limits paired with the compress_func to run.
 */
using System;

namespace SBZCompressUnit {
public struct config_s
{
	public  UInt16 good_length;
	
	public  UInt16 max_lazy;
	
	public  UInt16 nice_length;
	
	public  UInt16 max_chain;
	
	public  compress_func func;
}
}
