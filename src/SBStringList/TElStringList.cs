/*
 * Wraps a private string list; clearing it is the only operation exposed.
 */
using System.Collections.Generic;

namespace SBStringList
{
	public class TElStringList
	{
		private List<string> FList = new List<string>();

		public void Clear()
		{
			FList.Clear();
		}
	}
}
