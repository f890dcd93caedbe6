namespace SBCMS
{
	public abstract class TElCMSProperty : SBUtils.TSBDisposableBase
	{
		protected internal byte[] FValue;

		/// <summary>
		/// Set until a value is loaded, so a new object encodes its (empty) fields.
		/// </summary>
		protected internal bool FRecalculateValue = true;

		protected internal abstract byte[] GetObjectID();

		protected internal virtual byte[] GetValue()
		{
			return SBUtils.__Global.CloneBuffer(FValue);
		}

		protected internal virtual void SetValue(byte[] Value)
		{
			FValue = SBUtils.__Global.CloneBuffer(Value);
		}
	}
}
