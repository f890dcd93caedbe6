/*
 * Declares a value type named ptr_table_s that has no fields.
 */
namespace SBZCommonUnit
{
	public struct ptr_table_s
	{
	}
}
