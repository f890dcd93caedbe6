/*
 * Exposes the members inherited from __Global through an instantiable public class.
 */
namespace SBMSKeyBlob
{
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
	public class Unit : __Global
	{
		public Unit() : base() {}
	}
}
