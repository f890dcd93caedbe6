/*
 * Empty subclass, so every __Global helper can also be reached through Unit.
 */
namespace SBUtils
{
	public class Unit : __Global
	{
	}
}
