/*
 * Typed conditional helpers that return one of two supplied values depending on a boolean flag.
 * Both values are evaluated before the call, so both argument expressions always run, whichever
 * one is returned.
 */
using System;
using System.Runtime.InteropServices;

namespace SBBzip2Utils
{

	[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
	public class __Global
	{
        /// <summary>
        /// Returns ATrue when AValue is true, else AFalse; for example IfThenInt(false, 1, 0) gives
        /// 0. The three overloads below behave the same for their types.
        /// </summary>
        public static int IfThenInt(bool AValue, int ATrue, int AFalse)
        {
            if (AValue)
                return ATrue;
            else
                return AFalse;
        }

        public static long IfThenInt64(bool AValue, long ATrue, long AFalse)
        {
            if (AValue)
                return ATrue;
            else
                return AFalse;
        }

        public static Double IfThenDouble(bool AValue, Double ATrue, Double AFalse)
        {
            if (AValue)
                return ATrue;
            else
                return AFalse;
        }

        public static uint IfThenLongword(bool AValue, uint ATrue, uint AFalse)
        {
            if (AValue)
                return ATrue;
            else
                return AFalse;
        }
	}
}
