/*
 * Holds a single text value for a certificate extension and picks the extension's OID according to
 * the concrete subclass. SetValue parses the encoded value as ASN.1 and keeps the text only when
 * it is one primitive element with one of three accepted tags. Clear resets the text to an empty
 * string, and Content reads or replaces it directly without any encoding.
 */
using System;
using System.Runtime.InteropServices;

namespace SBX509Ext
{
	#region T*Extension
    /// <summary>
    ///  Base for Netscape certificate extensions that hold a string value.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This class is a specialized extension for holding a text value
    /// (such as a URL, a policy, a server name or a comment) within the certificates.
    /// </para>
    /// <seealso cref="TElCertificateExtension"> TElCertificateExtension </seealso>
    /// </remarks>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    public class TElNetscapeString : TElCustomExtension
    {
        /// <summary>
        /// Keeps its previous value when SetValue parses a buffer of an unexpected shape.
        /// </summary>
        protected internal
        string FContent;
        

        protected internal override
        void SetValue(byte[] Value)
        {
            // The parse tree is temporary and is released in the finally block whether loading
            // succeeds, fails or throws.
            SBASN1Tree.TElASN1ConstrainedTag tag = new SBASN1Tree.TElASN1ConstrainedTag();
            try
            {
                // A buffer that fails to load raises the invalid-extension error. A buffer that
                // loads but has a count other than one, a constrained element or any other tag is
                // ignored.
                if (tag.LoadFromBuffer(Value))
                {
                    if ((tag.Count == 1) && (!tag.GetField(0).IsConstrained) && 
                        ((tag.GetField(0).TagId == 26) ||
                            (tag.GetField(0).TagId == SBASN1.__Global.SB_ASN1_IA5STRING) || 
                            (tag.GetField(0).TagId == SBASN1.__Global.SB_ASN1_PRINTABLESTRING)   
                        ) )
                            FContent = SBUtils.__Global.StringOfBytes((tag.GetField(0) as SBASN1Tree.TElASN1SimpleTag).Content);
                }
                else
                    RaiseInvalidExtensionError();
            }
            finally
            {
                // FreeAndNil takes an object by reference, so the tag goes through a temporary and
                // the nulled result is cast back.
                object TempObj = tag;
                SBUtils.__Global.FreeAndNil(ref TempObj);
                tag = (SBASN1Tree.TElASN1ConstrainedTag)TempObj;
            }
        }


        protected internal override
        void Clear()
        {
            // Base state is reset first, and then the text is set to an empty string rather than
            // null.
            base.Clear();
            FContent = "";
        }


        protected internal override
        Byte[] GetOID()
        {
            // The type tests run in order and the first match decides the OID. A class not listed,
            // including TElNetscapeString itself, gets EmptyBuffer.
            if (this is TElNetscapeBaseURL)
                return __Global.SB_CERT_OID_NETSCAPE_BASE_URL;
            else
                if (this is TElNetscapeRevokeURL)
                    return __Global.SB_CERT_OID_NETSCAPE_REVOKE_URL;
                else
                    if (this is TElNetscapeCARevokeURL)
                        return __Global.SB_CERT_OID_NETSCAPE_CA_REVOKE_URL;
                    else
                        if (this is TElNetscapeRenewalURL)
                            return __Global.SB_CERT_OID_NETSCAPE_RENEWAL_URL;
                        else
                            if (this is TElNetscapeCAPolicy)
                                return __Global.SB_CERT_OID_NETSCAPE_CA_POLICY;
                            else
                                if (this is TElNetscapeServerName)
                                    return __Global.SB_CERT_OID_NETSCAPE_SERVER_NAME;
                                else
                                    if (this is TElNetscapeComment)
                                        return __Global.SB_CERT_OID_NETSCAPE_COMMENT;
                                    else
                                        if (this is TElCommonName)
                                            return SBUtils.__Global.SB_CERT_OID_COMMON_NAME;
                                        else
                                            return SBUtils.__Global.EmptyBuffer;
        }


        public string Content
        {
            get
            {
                return FContent;
            }
            set
            {
                FContent = value;
            }
        }
    }
	#endregion
}
