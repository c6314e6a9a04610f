/*
 * Decides whether an ID read from a card object matches the searched ID, following the search-mode
 * bits of the criteria. The return code is the answer: CKR_OK for a match, CKR_FUNCTION_CANCELED
 * for none, and any other code for bad input, which is logged.
 */
using HSPKCS11Wrapper;
using System;
using System.Linq;
using NLog;

namespace HSPKCS11Utils
{
    public abstract partial class P11CardContentProcessorCore
    {
        /// <summary>
        /// Compares the ID read from the object with the one searched for. SRCH_FIRST and SRCH_ALL
        /// need the whole ID; SRCH_FIRST_PARTIAL and SRCH_ALL_PARTIAL need the object's ID to start
        /// with the searched bytes. No match returns CKR_FUNCTION_CANCELED, so a search goes on.
        /// </summary>
        public virtual PKCS11ReturnCode AssociationIDMatch(byte[] associationID, byte[] srchAssociationID, P11CONTENTSRCH searchCriteria)
        {
            PKCS11ReturnCode retVal = PKCS11ReturnCode.CKR_OK;

            try
            {
                if (associationID == null || srchAssociationID == null)
                {
                    throw new PKCS11Exception("Association ID argument is invalid", PKCS11ReturnCode.InvalidArguments);
                }

                // Only the bits under SRCH_MASK choose the mode; any other flags in the criteria
                // are ignored here.
                P11CONTENTSRCH srchMode = searchCriteria & P11CONTENTSRCH.SRCH_MASK;
                bool match;

                if (srchMode == P11CONTENTSRCH.SRCH_FIRST || srchMode == P11CONTENTSRCH.SRCH_ALL)
                {
                    match = associationID.SequenceEqual(srchAssociationID);
                }
                else if (srchMode == P11CONTENTSRCH.SRCH_FIRST_PARTIAL || srchMode == P11CONTENTSRCH.SRCH_ALL_PARTIAL)
                {
                    // Prefix match: searching 01 02 matches object ID 01 02 03 but not 01, because
                    // Take returns fewer bytes for a shorter ID and the comparison fails. An empty
                    // search ID never matches, so a partial search cannot match every object.
                    match = srchAssociationID.Length > 0 && associationID.Take(srchAssociationID.Length).SequenceEqual(srchAssociationID);
                }
                else
                {
                    throw new PKCS11Exception("Search criteria has no search mode", PKCS11ReturnCode.InvalidArguments);
                }

                if (match == false)
                {
                    retVal = PKCS11ReturnCode.CKR_FUNCTION_CANCELED;
                }
            }

            catch (Exception e)
            {
                string message = null;

                // Only an exact PKCS11Exception keeps its code; any other exception becomes
                // GeneralError.
                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retVal = ((PKCS11Exception)e).returnCode;
                    message = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retVal = PKCS11ReturnCode.GeneralError;
                    message = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(message);
            }

            return retVal;
        }
    }
}
