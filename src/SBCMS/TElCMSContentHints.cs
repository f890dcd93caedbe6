/*
 * Builds and reads the CMS content-hints value: a SEQUENCE with an optional UTF8String description
 * followed by the content-type object identifier. Setting either property marks the stored value
 * stale, so the next GetValue rebuilds and caches the encoding. SetValue parses bytes back into
 * both properties and clears the stale flag, so later reads return the stored bytes.
 */
namespace SBCMS
{
	public class TElCMSContentHints : TElCMSProperty
	{
		protected internal override byte[] GetObjectID()
    	{
    		return SBConstants.__Global.SB_OID_CONTENT_HINTS;
    	}

    	/// <summary>
    	/// The value is rebuilt only while FRecalculateValue is set; otherwise the cached FValue is
    	/// returned.
    	/// </summary>
    	protected internal override byte[] GetValue()
    	{
    		if (FRecalculateValue)
    		{
    			SBASN1Tree.TElASN1ConstrainedTag Hints = new SBASN1Tree.TElASN1ConstrainedTag();
    			try
    			{
	    			Hints.TagId = 48; 
	
	    			// An empty or null description is left out entirely rather than encoded as an
	    			// empty UTF8String (tag 12).
	    			if (FContentDescription != null && (FContentDescription).Length > 0)
	    			{
	    				SBASN1Tree.TElASN1SimpleTag CDescr = (SBASN1Tree.TElASN1SimpleTag)(Hints.GetField(Hints.AddField(false)));
	    				CDescr.TagId = 12;	
	    				CDescr.Content = SBUtils.__Global.StrToUTF8(FContentDescription);
	    			}
	    	
	    			// The content type is always written, even when FContentType is empty, as an
	    			// object identifier (tag 6).
	    			SBASN1Tree.TElASN1SimpleTag CType = (SBASN1Tree.TElASN1SimpleTag)(Hints.GetField(Hints.AddField(false)));
	    			CType.TagId = 6;
	    			CType.Content = FContentType;
	    	
	    			int I = 0;
	    			byte[] TempBuffer = new byte[]{};
	    	
	    			// The first call starts from an empty buffer and sets I, which then sizes the
	    			// buffer that the second call writes into.
	    			Hints.SaveToBuffer(ref TempBuffer, ref I);
	    			SBUtils.__Global.SetLength(ref TempBuffer, I);
	    			Hints.SaveToBuffer(ref TempBuffer, ref I);
	    			SBUtils.__Global.SetLength(ref TempBuffer, I);
	    			FValue = SBUtils.__Global.CloneBuffer(TempBuffer);
	    		}
	    		finally
	    		{
		    		object TempObject = Hints; SBUtils.__Global.FreeAndNil(ref TempObject); Hints = (SBASN1Tree.TElASN1ConstrainedTag)TempObject;
	    		}
    		}
    		return SBUtils.__Global.CloneBuffer(FValue);
    	}

    	protected internal override void SetValue(byte[] Value)
    	{
    		// Both fields are cleared first, so bytes without a description or type leave them
    		// empty.
    		FContentDescription = "";
    		FContentType = SBUtils.__Global.EmptyBuffer;
    		base.SetValue(Value);
    		SBASN1Tree.TElASN1ConstrainedTag Hints = new SBASN1Tree.TElASN1ConstrainedTag();
    		try
    		{
    			if (Hints.LoadFromBuffer(Value))
    			{
	    			// Exactly one top-level SEQUENCE is accepted; any other shape throws
	    			// EElCMSError, while bytes that fail to load leave the fields cleared without
	    			// an error.
	    			if (Hints.Count == 1 && Hints.GetField(0).CheckType(48, true))
	    			{
	    				SBASN1Tree.TElASN1ConstrainedTag Wrapper = (SBASN1Tree.TElASN1ConstrainedTag)(Hints.GetField(0));
	    				int i = 0;
	    				if (i < Wrapper.Count && Wrapper.GetField(i).CheckType(12, false)) 
	    				{
	    					FContentDescription = SBUtils.__Global.UTF8ToStr(((SBASN1Tree.TElASN1SimpleTag)(Wrapper.GetField(i))).Content);
	    					i++;
	    				}
	    		
	    				// The type is read from the position after the description, or from the
	    				// first position when there is no description.
	    				if (i < Wrapper.Count && Wrapper.GetField(i).CheckType(6, false)) 
	    					FContentType = ((SBASN1Tree.TElASN1SimpleTag)(Wrapper.GetField(i))).Content;
	    			}
	    			else throw new EElCMSError("Invalid content hints");
	    		}
	    	}
	    	finally
	    	{
		    	object TempObject = Hints; SBUtils.__Global.FreeAndNil(ref TempObject); Hints = (SBASN1Tree.TElASN1ConstrainedTag)TempObject;
	    	}

    		FRecalculateValue = false;
    	}

    	/// <summary>
    	/// Both setters mark the value stale so that GetValue re-encodes it.
    	/// </summary>
    	protected internal void SetContentDescription(string Value)
    	{
    		FContentDescription = Value;
    		FRecalculateValue = true;
    	}

    	protected internal void SetContentType(byte[] Value)
    	{
    		FContentType = Value;
    		FRecalculateValue = true;
    	}

		protected internal string FContentDescription;

		public string ContentDescription {get{return FContentDescription;} set{SetContentDescription(value);}}

		protected internal byte[] FContentType;
		
		public byte[] ContentType {get{return FContentType;} set{SetContentType(value);}}
	}
}
