/*
 * Guards a resource with one exclusive Monitor lock on the instance. WaitToRead and WaitToWrite
 * take the same lock, so readers also exclude each other. Each wait needs a matching Done on the
 * same thread, and Enabled must not change in between, because an unmatched Exit throws. With
 * Enabled false, all three calls do nothing.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;

namespace SBSharedResource
{
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
public class TElSharedResource
{
	private Boolean FEnabled;
	
	public TElSharedResource()
	{
	  FEnabled = true;
	}
	
	public void WaitToRead()
	{
    if (!Enabled)
      return;
    Monitor.Enter(this);
	}
	
	public void WaitToWrite()
	{
    if (!Enabled)
      return;
		Monitor.Enter(this);
	}
	
	public void Done()
	{
    if (!Enabled)
      return;
		Monitor.Exit(this);
	}

	public Boolean Enabled
	{
		get { return FEnabled; }
		set { FEnabled = value; }
	}
}
}
