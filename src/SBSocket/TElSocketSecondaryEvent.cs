/*
 * Socket event callback with a state code and a by-reference Cancel flag.
 */
namespace SBSocket
{
	public delegate void TElSocketSecondaryEvent(object Sender, TElSocket Socket, int State, ref bool Cancel);
}
