/*
 * Keeps one shared calculator, created with the class and returned by GetGlobalAsyncCalculator.
 */
namespace SBPKIAsync
{
	public class __Global
	{
		private static readonly TElPublicKeyAsyncCalculator FCalculator = new TElPublicKeyAsyncCalculator();

		public static TElPublicKeyAsyncCalculator GetGlobalAsyncCalculator()
		{
			return FCalculator;
		}
	}
}
