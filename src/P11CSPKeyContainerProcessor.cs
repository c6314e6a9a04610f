/*
 * Finds and creates key containers that are stored on a token as PKCS#11 data objects.
 * OnSearchForAssociatedCardContentEntries enumerates the data objects and passes each one through
 * a local callback to processCSPKeyContainer. That method checks the object's class, loads its
 * attributes if needed and hands it to the inherited ProcessContentEntrySearchRequest. Matches are
 * collected in a list that the callback captures. CreateCyptoKeyContainer checks applet space,
 * builds a template through an abstract hook, creates the object, then calls a second hook and
 * destroys the object if that hook fails. Each method catches its own exceptions, logs them and
 * returns a PKCS#11 code instead of throwing.
 */
using System;
using System.Collections.Generic;

using NLog;

using HSUtils;

using HSWinSCard;

using HSPKCS11Wrapper;

namespace HSPKCS11Utils {
    /// <summary>
    /// Subclasses supply the two creation hooks, while the label-based comparison ID and the search
    /// flow are shared. Errors become return codes through an exact type check, so an exception of
    /// a subclass of PKCS11Exception is reported as CKR_GENERAL_ERROR rather than with its own
    /// code.
    /// </summary>
    public abstract class P11CSPKeyContainerProcessor : P11CardContentProcessorCore {
        /// <summary>
        /// Any code other than CKR_OK stops creation before an object is made. The filled template
        /// is passed to C_CreateObject and is later freed by destroyAttributes in the caller's
        /// finally block.
        /// </summary>
        public abstract PKCS11ReturnCode onCreatePopulatedKeyContainerTemplate(P11TokenDetails tokenDetails, P11ContentEntryKeyDetails keyPairDetails,byte[] assocaitionID, byte[] associationReference, out CK_ATTRIBUTE?[] outPublicKeyTemplate);
        /// <summary>
        /// Receives the handle of the object that was just created. A non-OK return makes the
        /// caller destroy that object. On success, outAssociationID becomes the caller's
        /// outAssociationReference.
        /// </summary>
        public abstract  PKCS11ReturnCode onKeyContainerObjectCreated(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, uint keyContainerHandle, byte[] associationReference, out byte[] outAssociationID);

        /// <summary>
        /// Uses the raw bytes of the object's CKA_LABEL as the value that associations are compared
        /// against. For example, a label whose ulValueLen is 6 yields a 6-byte array. A missing
        /// label returns the code from findAttribute, and an empty label returns CKR_DATA_INVALID.
        /// On any error outAssociationID is null.
        /// </summary>
        public override PKCS11ReturnCode OnProcessContentEntrySearchRequestGetComparisionAssociationID(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, P11CONTENTSRCH searchCriteria, ref PKCS11ObjectContainer objCont, out byte[] outAssociationID) {

            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            CK_ATTRIBUTE? attribute = null;
            byte[] labelBytes = null;
            outAssociationID = null;
            try {
                if (wrapper == null) throw new PKCS11Exception("PKCS11 Wrapper Object is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                if (session == 0) throw new PKCS11Exception("PKCS11 session in invalid", PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                if (objCont == null) throw new PKCS11Exception("PKCS11 Object Container is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                returnCode = objCont.findAttribute(CK_ATTRIBUTE_TYPE.CKA_LABEL, out attribute);
                if (returnCode != PKCS11ReturnCode.CKR_OK) throw new PKCS11Exception("Failed to find CKA_LABEL attribute", returnCode);

                // ulValueLen is cast to int to size the copy from the unmanaged pValue buffer.
                labelBytes = ConversionUtilities.IntPtrToByteArray(attribute.Value.pValue, (int) attribute.Value.ulValueLen);
                if (labelBytes == null || labelBytes.Length == 0) throw new PKCS11Exception("The CKA_LABEL field data contains invalid content", PKCS11ReturnCode.CKR_DATA_INVALID);

                outAssociationID = labelBytes;

            } catch (Exception e) {
                string errMsg = null;
                outAssociationID = null;

                if (e.GetType() == typeof(PKCS11Exception)) {
                    returnCode = ((PKCS11Exception)e).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                } else {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return returnCode;
        }

        /// <summary>
        /// Creates one key container object and returns, through outAssociationReference, the
        /// reference produced by onKeyContainerObjectCreated. That reference stays null on any
        /// failure. tokenDetails, associationReference and existingKeyContainers are not checked
        /// here; they are passed on to the space check and the hooks.
        /// </summary>
        protected PKCS11ReturnCode CreateCyptoKeyContainer(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, P11ContentEntryKeyDetails keyPairDetails, byte[] associationReference, List<IP11CardContentEntry>  existingKeyContainers, out byte[] outAssociationReference) {

            PKCS11ReturnCode pkcsRV = PKCS11ReturnCode.CKR_OK;
            uint outObjectHandle = 0;
            CK_ATTRIBUTE?[] attributeTemplate = null;
            byte[] keyContainerAssocReference = null;
            outAssociationReference = null;

            try {
                if (wrapper == null) throw new PKCS11Exception("PKCS11 Wrapper Object is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                if (session == 0) throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                if (associationID == null) throw new PKCS11Exception("The Associaton ID is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                if (keyPairDetails == null) throw new PKCS11Exception("The Key Pair Details arguemtn is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                // Runs first, so an applet without space fails before any template is built or any
                // object is created.
                pkcsRV = AppletHasSpaceAvailable(wrapper, tokenDetails, existingKeyContainers);
                if (pkcsRV != PKCS11ReturnCode.CKR_OK) throw new PKCS11Exception("appletHasSpaceAvailable failed", pkcsRV);

                pkcsRV = onCreatePopulatedKeyContainerTemplate(tokenDetails, keyPairDetails, associationID, associationReference, out attributeTemplate);
                if (pkcsRV != PKCS11ReturnCode.CKR_OK) throw new PKCS11Exception("createKeyContainerTemplate failed", pkcsRV);

                // The template length gives the attribute count. outObjectHandle receives the new
                // object's handle, which the hook and the rollback below use.
                pkcsRV = wrapper.C_CreateObject(session, attributeTemplate, (uint)attributeTemplate.Length, ref outObjectHandle);
                if (pkcsRV != PKCS11ReturnCode.CKR_OK) throw new PKCS11Exception("C_CreateObject failed", pkcsRV);

                // If this hook fails, the object created above is destroyed again.
                pkcsRV = onKeyContainerObjectCreated(wrapper, tokenDetails, session, associationID, outObjectHandle, associationReference, out keyContainerAssocReference);
                if (pkcsRV != PKCS11ReturnCode.CKR_OK) {
                    // The result of the destroy call is not checked; the hook's code is the one
                    // reported.
                    wrapper.C_DestroyObject(session, outObjectHandle);
                    throw new PKCS11Exception("onKeyContainerObjectCreated failed", pkcsRV);
                }

                outAssociationReference = keyContainerAssocReference;

            } catch (Exception e) {
                string errMsg = null;
                outAssociationReference = null;

                if (e.GetType() == typeof(PKCS11Exception)) {
                    pkcsRV = ((PKCS11Exception)e).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                } else {
                    pkcsRV = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            } finally {
                // Frees the hook-built template whether creation succeeded or failed. It is null
                // if the hook was never reached.
                if (attributeTemplate != null) PKCS11CKAUtils.destroyAttributes(ref attributeTemplate);
            }
            return pkcsRV;
        }

        /// <summary>
        /// Adds to contentEntries the key containers on the token that match associationID under
        /// searchCriteria. If contentEntries is null, it is replaced by the new list, which is
        /// itself null when nothing matched; otherwise the matches are appended.
        /// CKR_MECHANISM_INVALID and CKR_NO_OBJECTS_FOUND from the enumeration leave contentEntries
        /// unchanged but are still returned. Any other failure sets contentEntries to null.
        /// </summary>
        public override PKCS11ReturnCode OnSearchForAssociatedCardContentEntries(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint hSession, byte[] associationID, P11CONTENTSRCH searchCriteria, ref List<IP11CardContentEntry> contentEntries) {
            PKCS11ReturnCode pkcsRV = PKCS11ReturnCode.CKR_OK;
            List<IP11CardContentEntry> tmpKeyConts = null;
            List<PKCS11ObjectContainer> objs = null;

            try {
                if (wrapper == null) throw new PKCS11Exception("wrapper arguments is null", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                if (hSession == 0) throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);

                // Only CKO_DATA objects are enumerated. Each object found goes to the local
                // processCSPKeyContainerHandler, which fills tmpKeyConts through the closure.
                pkcsRV = PKCS11Utilities.enumerateCardContent(wrapper, tokenDetails, hSession, new CK_OBJECT[] { CK_OBJECT.CKO_DATA }, P11ENUMERATE.PUBLIC_PRIVATE_KEYS,
                                                              processCSPKeyContainerHandler, ref objs);
                if (pkcsRV != PKCS11ReturnCode.CKR_OK) {
                    if (pkcsRV != PKCS11ReturnCode.CKR_MECHANISM_INVALID && pkcsRV != PKCS11ReturnCode.CKR_NO_OBJECTS_FOUND) throw new PKCS11Exception("enumerateCardContent failed", pkcsRV);
                } else {
                    // tmpKeyConts is read only after the enumeration returns, by which time the
                    // callback has filled it.
                    if (contentEntries == null)
                        contentEntries = tmpKeyConts;
                    else if (tmpKeyConts != null)
                        contentEntries.AddRange(tmpKeyConts);
                }

            } catch (Exception e) {
                contentEntries = null;
                string errMsg = null;
                if (e.GetType() == typeof(PKCS11Exception)) {
                    pkcsRV = ((PKCS11Exception)e).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                } else {
                    pkcsRV = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return pkcsRV;

            // Per-object callback that captures associationID, searchCriteria and tmpKeyConts from
            // the enclosing method. When processCSPKeyContainer returns CKR_FUNCTION_CANCELED or
            // CKR_MECHANISM_INVALID, the object is skipped without failing the search.
            PKCS11ReturnCode processCSPKeyContainerHandler(PKCS11Wrapper w, P11TokenDetails d, uint s, ref PKCS11ObjectContainer objCont, ref bool addObject, ref P11ObjectDetectedResult result) {

                PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
                IP11CardContentEntry keyContEntry = null;
                // addObject is false for every object, because matches are collected in
                // tmpKeyConts instead.
                addObject = false;

                try {

                    returnCode = processCSPKeyContainer(w, d, s, ref objCont, associationID, searchCriteria, ref keyContEntry, ref result);
                    if (returnCode != PKCS11ReturnCode.CKR_OK && returnCode != PKCS11ReturnCode.CKR_FUNCTION_CANCELED && returnCode != PKCS11ReturnCode.CKR_MECHANISM_INVALID) throw new PKCS11Exception("processCSPKeyContainer failed.", returnCode);

                    // An OK code that comes with a null entry adds nothing.
                    if (returnCode == PKCS11ReturnCode.CKR_OK && keyContEntry != null) {

                        if (tmpKeyConts == null) tmpKeyConts = new List<IP11CardContentEntry>();

                        tmpKeyConts.Add(keyContEntry);
                        keyContEntry = null;
                    } else if (returnCode == PKCS11ReturnCode.CKR_FUNCTION_CANCELED) {
                        // Enumeration carries on only after OK, CANCEL or OBJECT_NOT_FOUND and keeps the
                        // last code, so a non-match keeps the matches found so far.
                        returnCode = (tmpKeyConts == null) ? PKCS11ReturnCode.CKR_NO_OBJECTS_FOUND : PKCS11ReturnCode.CKR_OK;
                    }

                } catch (Exception e) {
                    string errMsg = null;
                    // In SRCH_FIRST mode, an error while result is still CONTINUE turns it into
                    // END_SEARCH_FAIL. In other modes the result is left as it is.
                    if ((searchCriteria & P11CONTENTSRCH.SRCH_MASK) == P11CONTENTSRCH.SRCH_FIRST) {
                        if (result == P11ObjectDetectedResult.CONTINUE) result = P11ObjectDetectedResult.END_SEARCH_FAIL;
                    }

                    if (e.GetType() == typeof(PKCS11Exception)) {
                        returnCode = ((PKCS11Exception) e).returnCode;
                        errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                    } else {
                        returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                        errMsg = "Exception Occurred - " + e.Message + ".";
                    }

                    LogManager.GetCurrentClassLogger()?.Error(errMsg);
                }

                return returnCode;
            }            
        }

        /// <summary>
        /// Checks one enumerated object and returns it in keyContainer if it matches. keyContainer
        /// is assigned in the finally block, so it is null on any error. An object that is not
        /// CKO_DATA is rejected with CKR_MECHANISM_INVALID, which the callback treats as a skip.
        /// </summary>
        protected PKCS11ReturnCode processCSPKeyContainer(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint hSession, ref PKCS11ObjectContainer objKeyCont, byte[] assocaitionID, P11CONTENTSRCH searchCriteria, ref IP11CardContentEntry keyContainer, ref P11ObjectDetectedResult result) {

            PKCS11ReturnCode pkcsRV = PKCS11ReturnCode.CKR_OK;
            IP11CardContentEntry tmpKeyContainer = null;

            try {
                if (wrapper == null) throw new PKCS11Exception("wrapper arguments is null", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                if (hSession == 0) throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);

                if (objKeyCont == null) throw new PKCS11Exception("P11 Object Container is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                if (objKeyCont.getClassType() != CK_OBJECT.CKO_DATA) throw new PKCS11Exception(String.Format("PKCS11 Object Container is of unsupported class type. Expected {0} but received {1}", CK_OBJECT.CKO_DATA, objKeyCont.getClassType()), PKCS11ReturnCode.CKR_MECHANISM_INVALID);

                // Attributes are read from the token only when the container arrives with none.
                // All attributes are requested, and every one is expected to be present.
                if (objKeyCont.getAttributeCount() == 0) {
                    pkcsRV = PKCS11Utilities.getObjectAttributesByObjectContainer(wrapper, hSession, PKCS11CKAUtils.createAllAttributesTemplate(), P11ATTRIBSRCH.ATTRIB_ALL_EXPECTED, ref objKeyCont);
                    if (pkcsRV != PKCS11ReturnCode.CKR_OK) throw new PKCS11Exception(String.Format("Failed to retrieve Object Container Attributes for Object of class type {0}", objKeyCont.getClassType()), pkcsRV);
                }

                // CKR_FUNCTION_CANCELED and CKR_MECHANISM_INVALID pass through to the caller as
                // non-errors. Any other non-OK code is thrown.
                pkcsRV = ProcessContentEntrySearchRequest(wrapper, tokenDetails, hSession, assocaitionID, searchCriteria, ref objKeyCont, out tmpKeyContainer);
                if (pkcsRV != PKCS11ReturnCode.CKR_OK && pkcsRV != PKCS11ReturnCode.CKR_FUNCTION_CANCELED && pkcsRV != PKCS11ReturnCode.CKR_MECHANISM_INVALID) throw new PKCS11Exception("processKeyContainerObject failed.", pkcsRV);

                // In SRCH_FIRST or SRCH_FIRST_PARTIAL mode, the first match found while result is
                // CONTINUE ends the search with END_SEARCH_OK. For example, with SRCH_FIRST and a
                // match, result goes from CONTINUE to END_SEARCH_OK. Without a match it stays
                // CONTINUE.
                if (((searchCriteria & P11CONTENTSRCH.SRCH_MASK) == P11CONTENTSRCH.SRCH_FIRST || (searchCriteria & P11CONTENTSRCH.SRCH_MASK) == P11CONTENTSRCH.SRCH_FIRST_PARTIAL)
                    && result == P11ObjectDetectedResult.CONTINUE && tmpKeyContainer != null) {
                    result = P11ObjectDetectedResult.END_SEARCH_OK;
                } else {
                    // Every other case resets result to CONTINUE, including a result that was not
                    // CONTINUE on entry.
                    result = P11ObjectDetectedResult.CONTINUE;
                }

            } catch (Exception e) {
                string errMsg = null;
                tmpKeyContainer = null;
                // In either first-match mode, an error during a running search sets
                // END_SEARCH_FAIL.
                if ((searchCriteria & P11CONTENTSRCH.SRCH_MASK) == P11CONTENTSRCH.SRCH_FIRST || (searchCriteria & P11CONTENTSRCH.SRCH_MASK) == P11CONTENTSRCH.SRCH_FIRST_PARTIAL) {
                    if (result == P11ObjectDetectedResult.CONTINUE) result = P11ObjectDetectedResult.END_SEARCH_FAIL;
                }

                if (e.GetType() == typeof(PKCS11Exception)) {
                    pkcsRV = ((PKCS11Exception)e).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                } else {
                    pkcsRV = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }
                
                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            } finally {
                keyContainer = tmpKeyContainer;
            }
            return pkcsRV;

        }
    }
}
