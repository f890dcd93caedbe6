/*
 * Adds nothing and exposes everything inherited from __Global under the name Unit.
 */
using System.Runtime.InteropServices;

namespace SBPKCS7Utils
{
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
public class Unit : __Global
{
}
}
