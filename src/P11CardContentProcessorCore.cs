/*
 * Abstract base for a smart-card content processor that loads one PKCS#11 library and groups a
 * token's objects into content entries. Each entry is a container object plus the public key,
 * private key and certificate linked to it by an association reference. InitializeProcessor
 * creates the shared PKCS11Wrapper under _objectGuard and UninitializeProcessor releases it, while
 * the lookup and creation methods take their wrapper and session as arguments.
 * ProcessContentEntrySearchRequest first lets OnProcessContentEntrySearchRequest decide whether a
 * container becomes an entry, then runs the public key, private key and certificate lookups
 * selected by the search flags. Each lookup enumerates one object class with FindAssocObject as
 * the per-object filter, which defers to the abstract OnFindAssocObject. Subclasses supply the
 * card-specific parts through the abstract hooks, and most methods turn exceptions into a logged
 * return code instead of throwing.
 */
using HSPKCS11Wrapper;
using HSSmartCardProcessor;
using HSCryptoAPI;
using HSUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using SmartCardInfo;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using NLog;
using HSWinSCard;
using System.Text;

namespace HSPKCS11Utils
{
    public abstract partial class P11CardContentProcessorCore : IP11CardContentProcessor, ISCardProcessor
    {
        /// <summary>
        /// Lock object for _activeP11Wrapper, taken by InitializeProcessor and by both accessors of
        /// PKCS11WrapperInstance; UninitializeProcessor clears the field without taking it.
        /// </summary>
        protected object _objectGuard = new object();

        /// <summary>
        /// The single loaded library wrapper. It is null until InitializeProcessor succeeds, and
        /// null again after UninitializeProcessor, whose finally block resets it even when
        /// unloading fails. While it is non-null, further InitializeProcessor calls do nothing.
        /// </summary>
        protected PKCS11Wrapper _activeP11Wrapper;

        protected bool _readOnly;

        /// <summary>
        /// Set true only once InitializeProcessor has loaded a library, and reset by
        /// UninitializeProcessor; assigning PKCS11WrapperInstance directly leaves it unchanged.
        /// </summary>
        protected bool _initialized;

        /// <summary>
        /// Optional handler consulted by OnUpdateCryptokiSession; while it is null, that method
        /// returns CKR_OK and leaves the session handle untouched.
        /// </summary>
        protected OnUpdateCryptokiSessionDelegate OnUpdateCryptokiSessionEvent;

        /// <summary>
        /// The abstract members below are the card-specific hooks. AssociationIDString formats an
        /// association ID for the warning and exception messages of the three object lookups.
        /// </summary>
        public abstract string AssociationIDString(byte[] associationID);
        public abstract PKCS11ReturnCode OnGetActiveApplet(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, out IAppletInfo outAppletInfo);
        public abstract PKCS11ReturnCode OnSetActiveApplet(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, IAppletInfo AppletInfo);
        public abstract PKCS11ReturnCode OnGetSerialNumber(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, out string outSerialNo);
        public abstract PKCS11ReturnCode OnSearchForAssociatedCardContentEntries(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint hSession, byte[] associationID, P11CONTENTSRCH searchCriteria, ref List<IP11CardContentEntry> contentEntries);
        /// <summary>
        /// Produces the association ID read from the container object itself.
        /// OnProcessContentEntrySearchRequest compares that ID with the caller's ID and stores it
        /// on the new entry, so any result other than CKR_OK aborts that object with an error.
        /// </summary>
        public abstract PKCS11ReturnCode OnProcessContentEntrySearchRequestGetComparisionAssociationID(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, P11CONTENTSRCH searchCriteria, ref PKCS11ObjectContainer objCont, out byte[] outAssociationID);
        /// <summary>
        /// OnProcessContentEntrySearchRequest treats two results specially:
        /// PKCS11ItemHiddenFromEnumeration during a full enumeration, and InvalidPin at any time.
        /// Both drop the object silently with CKR_OK, and any other failure is thrown as an error.
        /// </summary>
        public abstract PKCS11ReturnCode OnFilterAssociationID(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, byte[] associationID);
        /// <summary>
        /// The reference returned here is stored on the entry. Each key and certificate lookup
        /// later hands it to FindAssocObject to select the matching objects.
        /// </summary>
        public abstract PKCS11ReturnCode GetAssociationReferenceForContentEntryObject(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, ref PKCS11ObjectContainer objCont, out byte[] outAssociationReference);
        /// <summary>
        /// Invoked through FindAssocObject for every object of the class being enumerated.
        /// addObject arrives as false, so an object is kept only if this hook sets it.
        /// </summary>
        public abstract PKCS11ReturnCode OnFindAssocObject(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] reference, ref PKCS11ObjectContainer objCont, ref bool addObject, ref P11ObjectDetectedResult result);
        public abstract PKCS11ReturnCode OnProcessCreateAssociatedKeyPair(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, P11ContentEntryKeyDetails keyPairDetails, List<IP11CardContentEntry> existingCardContentEntries, out uint outPublicKeyHandle, out uint outPrivateKeyHandle);
        public abstract PKCS11ReturnCode OnProcessCreateAssociatedKeyPair(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, P11ContentEntryKeyDetails keyPairDetails, List<IP11CardContentEntry> existingCardContentEntries, out uint outPublicKeyHandle, out uint outPrivateKeyHandle, out byte[] outASN1PublicKey);
        public abstract PKCS11ReturnCode GetAssociationReference(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, IP11CardContentEntry contentEntry, out byte[] outAssociationReference);
        public abstract PKCS11ReturnCode OnVerifySmartCardPin(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, CK_USER_TYPE userType, string pinNumber, ref int retries);
        public abstract PKCS11ReturnCode OnChangeUserPinNumber(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, string oldPin, string newPin);
        public abstract PKCS11ReturnCode OnChangeAdminPinNumber(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, string oldAdminPin, string newAdminPin);
        public abstract PKCS11ReturnCode OnUnblockUserPinNumber(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, string adminPin, string newUserPin);
        public abstract PKCS11ReturnCode OnAppletHasSpaceAvailable(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, List<IP11CardContentEntry> existingKeyContainers);
        /// <summary>
        /// The protected key-pair helper passes its association reference as the associationID
        /// argument to both RSA template hooks. It destroys the returned templates with
        /// PKCS11CKAUtils.destroyAttributes once C_GenerateKeyPair has run.
        /// </summary>
        public abstract PKCS11ReturnCode OnCreatePopulatedRSAPublicKeyTemplate(P11TokenDetails tokenDetails, P11ContentEntryKeyDetails keyPairDetails, byte[] associationID, out CK_ATTRIBUTE?[] outPublicKeyTemplate);
        public abstract PKCS11ReturnCode OnCreatePopulatedRSAPrivateKeyTemplate(P11TokenDetails tokenDetails, P11ContentEntryKeyDetails keyPairDetails, byte[] associationID, out CK_ATTRIBUTE?[] outPrivateKeyTemplate);
        public abstract PKCS11ReturnCode OnCreatePopulatedX509CertificateTemplate(byte[] ASN1CertData, byte[] association, out CK_ATTRIBUTE?[] outX509CertTemplate);
        public abstract PKCS11ReturnCode OnBeforeImport(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, IP11CardContentEntry contEntry, byte[] associationReference, ref byte[] assoicationID);
        public abstract PKCS11ReturnCode OnImportCompleted(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, byte[] ASN1CertData, ref CK_ATTRIBUTE?[] X509CertTemplate);
        public abstract PKCS11ReturnCode OnDeleteAllAssociatedCardContentEntries(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session);
        public abstract PKCS11ReturnCode OnDeleteAssociatedCardContentByAssociationID(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, bool partial);

        /// <summary>
        /// Starts with no session-update handler, so OnUpdateCryptokiSession returns CKR_OK and
        /// changes nothing until a subclass assigns one.
        /// </summary>
        public P11CardContentProcessorCore() => OnUpdateCryptokiSessionEvent = null;
        public bool IsInitialized { get { return _initialized; } }

        public bool ReadOnly { get { return _readOnly; } }

        public virtual ISCardProcessorPlugin Parent { get; set; }

        public virtual SCardProcessorFlags ProcessorFlags { get; set; }


        /// <summary>
        /// Loads the PKCS#11 library named by the "P11LibraryPath" argument into a new wrapper and
        /// makes it the active one. Only the first successful call does any work: once
        /// _activeP11Wrapper is set, later calls return OK without reading the path, even if it
        /// names another library. Failures are logged and mapped to a CommonReturnCode, and nothing
        /// is thrown to the caller.
        /// </summary>
        public virtual HSUtils.CommonReturnCode InitializeProcessor(System.Collections.Generic.Dictionary<string, string> initArguments)
        {
            PKCS11ReturnCode retVal = PKCS11ReturnCode.CKR_OK;

            PKCS11Wrapper pkcs11Wrapper = null;

            try
            {
                // Null and empty dictionaries are refused alike, before the required key is looked
                // up.
                if ((initArguments == null) || (initArguments.Count == 0))
                {
                    throw new PKCS11Exception("Initialization arguments are invalid", PKCS11ReturnCode.InvalidArguments);
                }


                if (initArguments.ContainsKey("P11LibraryPath") == false)
                {
                    throw new PKCS11Exception("PKCS#11 P11LibraryPath argument is missing", PKCS11ReturnCode.InvalidArguments);
                }

                // Check to ensure we only ever load and initialize one PKCS11Wrapper. If the class has already been initialized and loaded then a call to initializeProcessor is a 
                // no-op
                lock (_objectGuard)
                {
                    // The test and the assignment share one lock, so two concurrent first calls
                    // cannot both load a library.
                    if ((_activeP11Wrapper == null))
                    {
                        pkcs11Wrapper = new PKCS11Wrapper();

                        // The wrapper is published only after the library initialises. If this
                        // call fails, _activeP11Wrapper stays null and a later call may retry with
                        // the same path or another.
                        retVal = pkcs11Wrapper.initPKCS11Library(initArguments["P11LibraryPath"]);
                        if (retVal != PKCS11ReturnCode.CKR_OK)
                        {
                            throw new PKCS11Exception("initPKCS11Library failed for library '" + initArguments["P11LibraryPath"] + "'", retVal);
                        }

                        _activeP11Wrapper = pkcs11Wrapper;

                        // _initialized is set after the wrapper is published, so IsInitialized
                        // never reports true while the field is still null during this call.
                        _initialized = true;
                    }
                }
            }

            catch (Exception e)
            {
                string message = null;

                // The exact-type test means only a PKCS11Exception itself keeps its return code.
                // An exception of a type derived from it takes the else branch and becomes
                // GeneralError, like any other exception.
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

            // Success and failure both leave through this conversion, so the caller only ever sees
            // a CommonReturnCode.
            return PKCS11Utilities.PKCS11ReturnCodeToCommonReturnCode(retVal);
        }

        /// <summary>
        /// Unloads the active library and forgets the wrapper, without taking _objectGuard. The
        /// finally block clears _activeP11Wrapper and _initialized in every case, so even a failed
        /// unload leaves the processor ready for a fresh InitializeProcessor. Calling this when
        /// nothing is loaded logs an error and returns the mapped PKCS11NotLoaded code.
        /// </summary>
        public virtual HSUtils.CommonReturnCode UninitializeProcessor()
        {
            HSUtils.CommonReturnCode retVal = HSUtils.CommonReturnCode.OK;

            try
            {
                // A wrapper that exists but reports its library as not loaded is treated the same
                // as no wrapper.
                if (_activeP11Wrapper == null || _activeP11Wrapper.isP11LibraryLoaded == false)
                {
                    throw new PKCS11Exception("PKCS11 library not loaded", PKCS11ReturnCode.PKCS11NotLoaded);
                }

                // The library name is read from the wrapper for the error message before the
                // finally block drops the reference.
                PKCS11ReturnCode ciRes = _activeP11Wrapper.uninitPKCS11Library();
                if (ciRes != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Failed to uninitialize the PKCS11 Library '" + _activeP11Wrapper.loadedLibrary + "'", ciRes);
                }
            }

            catch (Exception e)
            {
                string message = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retVal = PKCS11Utilities.PKCS11ReturnCodeToCommonReturnCode(((PKCS11Exception)e).returnCode);
                    message = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retVal = HSUtils.CommonReturnCode.GeneralError;
                    message = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(message);
            }

            finally
            {
                // This runs after the catch as well, so an error return is always paired with the
                // cleared state.
                _activeP11Wrapper = null;
                _initialized = false;
            }
            return retVal;
        }

        /// <summary>
        /// Lock-protected access to the active wrapper. Setting it swaps the wrapper without
        /// loading or unloading a library and without touching _initialized, so IsInitialized can
        /// disagree with the value stored here.
        /// </summary>
        public HSPKCS11Wrapper.PKCS11Wrapper PKCS11WrapperInstance
        {
            get
            {
                lock (_objectGuard)
                {
                    return _activeP11Wrapper;
                }
            }

            set
            {
                lock (_objectGuard)
                {
                    _activeP11Wrapper = value;
                }
            }
        }

        /// <summary>
        /// Builds one content entry from a container object met during enumeration and fills in its
        /// linked objects as requested. OnProcessContentEntrySearchRequest decides whether objCont
        /// becomes an entry. If it does, the GET_PUBLIC_KEY, GET_PRIVATE_KEY and GET_CERTIFICATE
        /// bits of searchCriteria, masked with GET_CONTENT_MASK, select which lookups run, in that
        /// order. A null entry returned with CKR_OK, PKCS11ItemNotFound or
        /// PKCS11ItemHiddenFromEnumeration means the object was skipped, not that the search
        /// failed.
        /// </summary>
        public PKCS11ReturnCode ProcessContentEntrySearchRequest(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, P11CONTENTSRCH searchCriteria, ref PKCS11ObjectContainer objCont, out IP11CardContentEntry outContentEntry)
        {
            PKCS11ReturnCode retVal = PKCS11ReturnCode.CKR_OK;

            IP11CardContentEntry contentEntry = null;

            outContentEntry = null;

            try
            {
                // searchCriteria is passed by ref, so an override may alter the flags that the
                // tests below then read.
                retVal = OnProcessContentEntrySearchRequest(wrapper, tokenDetails, session, associationID, ref searchCriteria, ref objCont, out contentEntry);

                // These two codes pass through as the result, so the caller can tell a skipped
                // object from a failure; any other code becomes an error.
                if ((retVal != PKCS11ReturnCode.CKR_OK) && (retVal != PKCS11ReturnCode.PKCS11ItemNotFound) && (retVal != PKCS11ReturnCode.PKCS11ItemHiddenFromEnumeration))
                {
                    throw new PKCS11Exception("onProcessKeyContainerObject failed", retVal);
                }

                // contentEntry is null when the object was filtered out or did not match the
                // requested association ID, and then no lookup runs.
                if (contentEntry != null)
                {
                    if ((searchCriteria & P11CONTENTSRCH.GET_CONTENT_MASK).HasFlag(P11CONTENTSRCH.GET_PUBLIC_KEY))
                    {
                        retVal = OnProcessPublicKeyObjectLookup(wrapper, tokenDetails, session, ref objCont, ref contentEntry);
                        if (retVal != PKCS11ReturnCode.CKR_OK)
                        {
                            throw new PKCS11Exception("onProcessPublicKeyObject failed", retVal);
                        }
                    }

                    if ((searchCriteria & P11CONTENTSRCH.GET_CONTENT_MASK).HasFlag(P11CONTENTSRCH.GET_PRIVATE_KEY))
                    {
                        // PKCS#11 Specs state (12.2 Access to private objects) that a PKCS11ItemNotFound should be returned for CKO_PRIVATE_KEY search in RO user
                        // or SO sessions.  Therefore check to ensure we are in RW User or Security Officer session before attempting lookup

                        CK_SESSION_INFO p11SessInfo = new CK_SESSION_INFO();

                        retVal = wrapper.C_GetSessionInfo(session, ref p11SessInfo);
                        if (retVal != PKCS11ReturnCode.CKR_OK)
                        {
                            throw new PKCS11Exception("C_GetSessionInfo failed", retVal);
                        }

                        // Only CKS_RW_SO_FUNCTIONS and CKS_RW_USER_FUNCTIONS pass this test. In
                        // any other state, read-only user sessions included, the entry is returned
                        // without the PRIVATE_KEY flag and with CKR_OK.
                        if ((p11SessInfo.state == CK_STATE.CKS_RW_SO_FUNCTIONS) || (p11SessInfo.state == CK_STATE.CKS_RW_USER_FUNCTIONS))
                        {
                            // In the base implementation this call always returns CKR_OK, and its
                            // lookup failures reach only the log.
                            retVal = OnProcessPrivateKeyObjectLookup(wrapper, tokenDetails, session, ref objCont, ref contentEntry);
                            if (retVal != PKCS11ReturnCode.CKR_OK)
                            {
                                throw new PKCS11Exception("onProcessPrivateKeyObject failed", retVal);
                            }
                        }
                    }

                    if ((searchCriteria & P11CONTENTSRCH.GET_CONTENT_MASK).HasFlag(P11CONTENTSRCH.GET_CERTIFICATE))
                    {
                        retVal = OnProcessCertificateObjectLookup(wrapper, tokenDetails, session, ref objCont, ref contentEntry);
                        if (retVal != PKCS11ReturnCode.CKR_OK)
                        {
                            throw new PKCS11Exception("onProcessCertificateObject failed", retVal);
                        }
                    }
                }
            }

            catch (Exception e)
            {
                string message = null;

                // The finally block runs after this catch and copies contentEntry back out. If a
                // lookup threw, the caller therefore receives the partly filled entry together
                // with the error code.
                outContentEntry = null;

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

            finally
            {
                outContentEntry = contentEntry;
            }

            return retVal;
        }

        /// <summary>
        /// Per-object callback for enumerateCardContent, used by the three lookups below. It
        /// rejects a null wrapper, a zero session handle or a null container, then leaves the
        /// decision to OnFindAssocObject. Any exception is converted to a return code, so none
        /// escapes the callback.
        /// </summary>
        protected virtual PKCS11ReturnCode FindAssocObject(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint hSession, byte[] reference, ref PKCS11ObjectContainer objCont, ref bool addObject, ref P11ObjectDetectedResult result)
        {
            PKCS11ReturnCode retVal = PKCS11ReturnCode.CKR_OK;

            // addObject is reset before any check, so a rejected argument or an exception leaves
            // the object excluded.
            addObject = false;

            try
            {
                if (wrapper == null)
                {
                    throw new PKCS11Exception("wrapper arguments is null", PKCS11ReturnCode.InvalidArguments);
                }

                // Zero is CK_INVALID_HANDLE in PKCS#11, so it cannot name an open session.
                if (hSession == 0)
                {
                    throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.InvalidSession);
                }

                if (objCont == null)
                {
                    throw new PKCS11Exception("P11 Object Container is invalid", PKCS11ReturnCode.InvalidArguments);
                }

                // reference is whatever the calling lookup captured from its entry, and it may be
                // null if the entry has no association reference.
                retVal = OnFindAssocObject(wrapper, tokenDetails, hSession, reference, ref objCont, ref addObject, ref result);

            }

            catch (Exception e)
            {
                string message = null;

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

        /// <summary>
        /// Default decision on whether a container object becomes a content entry. It reads the
        /// object's own association ID through the comparison hook, optionally filters that ID, and
        /// checks it against the caller's associationID when one is given. It then builds a
        /// P11CardContentEntry holding the object, that ID and the association reference, flagged
        /// CONTAINER. A null associationID accepts every container that survives filtering, while a
        /// non-null one restricts the result to a match.
        /// </summary>
        public virtual PKCS11ReturnCode OnProcessContentEntrySearchRequest(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, ref P11CONTENTSRCH searchCriteria, ref PKCS11ObjectContainer objCont, out IP11CardContentEntry contentEntry)
        {
            PKCS11ReturnCode retVal = PKCS11ReturnCode.CKR_OK;

            byte[] objectAssociationID = null;

            P11CardContentEntry contEntry = null;

            byte[] associationReference = null;

            // The filter can clear this flag to skip the object entirely while still reporting
            // CKR_OK.
            bool applyAssociationFiltering = true;

            contentEntry = null;

            try
            {
                if (wrapper == null)
                {
                    throw new PKCS11Exception("PKCS11 Wrapper Object is invalid", PKCS11ReturnCode.InvalidArguments);
                }

                if (session == 0)
                {
                    throw new PKCS11Exception("PKCS11 session in invalid", PKCS11ReturnCode.InvalidSession);
                }

                if (objCont == null)
                {
                    throw new PKCS11Exception("PKCS11 Object Container is invalid", PKCS11ReturnCode.InvalidArguments);
                }

                retVal = OnProcessContentEntrySearchRequestGetComparisionAssociationID(wrapper, tokenDetails, session, associationID, searchCriteria, ref objCont, out objectAssociationID);
                if (retVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("onProcessContentEntrySearchRequestGetComparisionAssociationID failed", retVal);
                }

                // If the P11CONTENTSRCH.FILTER_CONTENT flag is set then either filter all Content Entries or a single Content Entry with the supplied
                // Association ID - else enumerate all associations
                if ((searchCriteria & P11CONTENTSRCH.GET_CONTENT_MASK).HasFlag(P11CONTENTSRCH.FILTER_CONTENT))
                {
                    retVal = OnFilterAssociationID(wrapper, tokenDetails, objectAssociationID);
                    if (retVal != PKCS11ReturnCode.CKR_OK)
                    {
                        contentEntry = null;

                        // In a full enumeration (associationID null) a hidden object is skipped
                        // quietly. When the caller asked for a specific ID, the same code falls
                        // through to the throw below.
                        if ((retVal == PKCS11ReturnCode.PKCS11ItemHiddenFromEnumeration) && (associationID == null))
                        {
                            applyAssociationFiltering = false;
                            retVal = PKCS11ReturnCode.CKR_OK;
                        }

                        else if (retVal == PKCS11ReturnCode.InvalidPin)
                        {
                            applyAssociationFiltering = false;
                            retVal = PKCS11ReturnCode.CKR_OK;
                        }

                        else
                        {
                            throw new PKCS11Exception("Failed during the filtering by Association ID", retVal);
                        }
                    }
                }

                if (applyAssociationFiltering == true)
                {
                    // With no ID requested, retVal is still CKR_OK from the comparison hook, so
                    // every container that reaches this point is accepted.
                    if (associationID != null)
                    {
                        // A result other than CKR_OK is not thrown here: the method returns that
                        // code with contentEntry null, and nothing is logged.
                        retVal = AssociationIDMatch(objectAssociationID, associationID, searchCriteria);
                    }

                    if (retVal == PKCS11ReturnCode.CKR_OK)
                    {
                        // This is passed the caller's associationID rather than objectAssociationID,
                        // so during a full enumeration it receives null.
                        retVal = GetAssociationReferenceForContentEntryObject(wrapper, tokenDetails, session, associationID, ref objCont, out associationReference);
                        if (retVal != PKCS11ReturnCode.CKR_OK)
                        {
                            throw new PKCS11Exception("getAssociationReferenceForContentEntryObject failed", retVal);
                        }

                        // A new entry is created for each accepted object. It holds the caller's
                        // container by reference, not a copy of its attributes.
                        contEntry = new P11CardContentEntry();

                        // objectAssociationID is the ID taken from the container object itself. It
                        // becomes the entry's association ID even when the caller searched by a
                        // different form of ID.
                        contEntry.associationID = objectAssociationID;

                        contEntry.containerObject = objCont;

                        contEntry.associationReference = associationReference;

                        contentEntry = contEntry;

                        // Every entry built here gets the CONTAINER flag; the later lookups add
                        // their own flags to the same contentFlags.
                        contentEntry.contentFlags |= P11ContentEntryFlags.CONTAINER;
                    }
                }
            }

            catch (Exception e)
            {
                string message = null;

                contentEntry = null;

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

        /// <summary>
        /// Finds the public key object linked to contentEntry and attaches it together with a
        /// parsed PublicKey. It enumerates every CKO_PUBLIC_KEY object with CONTINUE_UNTIL_END,
        /// filtering through FindAssocObject with the entry's association reference, and uses the
        /// first object collected. Finding none, or only hidden ones, logs a warning and still
        /// returns CKR_OK, and the entry stays without the PUBLIC_KEY flag. objCont is only checked
        /// for null.
        /// </summary>
        public virtual PKCS11ReturnCode OnProcessPublicKeyObjectLookup(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, ref PKCS11ObjectContainer objCont, ref IP11CardContentEntry contentEntry)
        {
            PKCS11ReturnCode retVal = PKCS11ReturnCode.CKR_OK;

            List<PKCS11ObjectContainer> objects = null;

            byte[] reference=null;

            try
            {
                if (wrapper == null)
                {
                    throw new PKCS11Exception("PKCS11 Wrapper Object is invalid", PKCS11ReturnCode.InvalidArguments);
                }

                if (session == 0)
                {
                    throw new PKCS11Exception("PKCS11 session in invalid", PKCS11ReturnCode.InvalidSession);
                }

                if (objCont == null)
                {
                    throw new PKCS11Exception("PKCS11 Object Container is invalid", PKCS11ReturnCode.InvalidArguments);
                }

                if (contentEntry == null)
                {
                    throw new PKCS11Exception("Content Entry object is invalid", PKCS11ReturnCode.InvalidArguments);
                }

                reference = (byte[])contentEntry.associationReference;

                // The delegate captures reference, so every enumerated object is tested against
                // this entry's association reference rather than anything in the callback
                // arguments.
                onObjectDetectedExDelegate olu = delegate (PKCS11Wrapper w, P11TokenDetails d, uint s, ref PKCS11ObjectContainer o, ref bool a, ref P11ObjectDetectedResult r)
                {
                    return FindAssocObject(w, d, s, reference, ref o, ref a, ref r);
                };

                CK_OBJECT[] objectClasses = new CK_OBJECT[] { CK_OBJECT.CKO_PUBLIC_KEY };

                retVal = PKCS11Utilities.enumerateCardContent(wrapper, tokenDetails, session, objectClasses, P11ENUMERATE.CONTINUE_UNTIL_END, olu, ref objects);
                // For this class PKCS11ItemHiddenFromEnumeration counts as "not found" and ends in
                // the warning branch, unlike the private key and certificate lookups.
                if ((retVal != PKCS11ReturnCode.CKR_OK) && (retVal != PKCS11ReturnCode.PKCS11ItemNotFound) && (retVal != PKCS11ReturnCode.PKCS11ItemHiddenFromEnumeration))
                {
                    throw new PKCS11Exception("Failed to find CKO_PUBLIC_KEY for the Content Entry with the Association ID of '" + AssociationIDString(contentEntry.associationID) + "' due to internal error", retVal);
                }

                else if (retVal == PKCS11ReturnCode.CKR_OK)
                {
                    // objects stays null when nothing was collected. When several objects match,
                    // only objects[0] is used.
                    if (objects != null)
                    {
                        PublicKey publicKey = null;

                        // Parse the public key attributes and create an instance of a PublicKey object
                        retVal = PKCS11Utilities.P11ObjectContainerToCertPublicKey(objects[0], out publicKey);
                        if (retVal != PKCS11ReturnCode.CKR_OK)
                        {
                            throw new PKCS11Exception("Failed to create PublicKey instance for the Content Entry with the Association ID of '" + AssociationIDString(contentEntry.associationID) + "' due to internal error", retVal);
                        }

                        contentEntry.publicKeyObject = objects[0];

                        contentEntry.publicKey = publicKey;
                        
                        contentEntry.contentFlags |= P11ContentEntryFlags.PUBLIC_KEY;
                    }
                }
                
                else
                {
                    // The warning names the entry's association ID via AssociationIDString, and
                    // the result is forced back to CKR_OK so the entry is still returned.
                    LogManager.GetCurrentClassLogger()?.Warn("Failed to find an associated CKO_PUBLIC_KEY object for the Content Entry with the Association ID '" + AssociationIDString(contentEntry.associationID) + "'");
                    retVal = PKCS11ReturnCode.CKR_OK;
                }
            }

            catch (Exception e)
            {
                string message = null;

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

        /// <summary>
        /// Same pattern for CKO_PRIVATE_KEY: it attaches the first matching object and the
        /// PRIVATE_KEY flag, without parsing the key. Here PKCS11ItemHiddenFromEnumeration is
        /// thrown as an error, but the method returns CKR_OK on every path, even after a caught
        /// exception. Failures therefore show only in the log, with the entry left without the
        /// flag.
        /// </summary>
        public virtual PKCS11ReturnCode OnProcessPrivateKeyObjectLookup(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, ref PKCS11ObjectContainer objCont, ref IP11CardContentEntry contentEntry)
        {
            PKCS11ReturnCode retVal = PKCS11ReturnCode.CKR_OK;

            List<PKCS11ObjectContainer> objects = null;

            byte[] reference = null;

            try
            {
                if (wrapper == null)
                {
                    throw new PKCS11Exception("PKCS11 Wrapper Object is invalid", PKCS11ReturnCode.InvalidArguments);
                }

                if (session == 0)
                {
                    throw new PKCS11Exception("PKCS11 session in invalid", PKCS11ReturnCode.InvalidSession);
                }

                if (objCont == null)
                {
                    throw new PKCS11Exception("PKCS11 Object Container is invalid", PKCS11ReturnCode.InvalidArguments);
                }

                if (contentEntry == null)
                {
                    throw new PKCS11Exception("Content Entry object is invalid", PKCS11ReturnCode.InvalidArguments);
                }

                reference = (byte[])contentEntry.associationReference;

                // The lambda is the same filter as in the public-key lookup, closing over the
                // reference read just above.
                onObjectDetectedExDelegate olu = (PKCS11Wrapper w, P11TokenDetails d, uint s, ref PKCS11ObjectContainer o, ref bool a, ref P11ObjectDetectedResult r) => FindAssocObject(w, d, s, reference, ref o, ref a, ref r);


                CK_OBJECT[] objectClasses = new CK_OBJECT[] { CK_OBJECT.CKO_PRIVATE_KEY };

                retVal = PKCS11Utilities.enumerateCardContent(wrapper, tokenDetails, session, objectClasses, P11ENUMERATE.CONTINUE_UNTIL_END, olu, ref objects);
                if ((retVal != PKCS11ReturnCode.CKR_OK) && (retVal != PKCS11ReturnCode.PKCS11ItemNotFound))
                {
                    throw new PKCS11Exception("Failed to find CKO_PRIVATE_KEY for the Content Entry with the Association ID of '" + AssociationIDString(contentEntry.associationID) + "' due to internal error", retVal);
                }

                else if (retVal == PKCS11ReturnCode.CKR_OK)
                {
                    if (objects != null)
                    {
                        // The private key object is stored as found; no key material is read from
                        // it.
                        contentEntry.privateKeyObject = objects[0];
                        contentEntry.contentFlags |= P11ContentEntryFlags.PRIVATE_KEY;
                    }
                }
                else
                {
                    LogManager.GetCurrentClassLogger()?.Warn("Failed to find an associated CKO_PRIVATE_KEY object for the Content Entry with the Association ID of '" + AssociationIDString(contentEntry.associationID) + "'");
                    retVal = PKCS11ReturnCode.CKR_OK;
                }
            }

            catch (Exception e)
            {
                string message = null;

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

            return PKCS11ReturnCode.CKR_OK;
        }

        /// <summary>
        /// Certificate lookup: attaches the first matching CKO_CERTIFICATE object and an
        /// X509Certificate2 built from it, then sets the CERTIFICATE flag. As with the private key,
        /// a missing object produces a warning, and the method returns CKR_OK on every path. Even a
        /// certificate that fails to parse leaves only a log line and an entry without CERTIFICATE.
        /// </summary>
        public virtual PKCS11ReturnCode OnProcessCertificateObjectLookup(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, ref PKCS11ObjectContainer objCont, ref IP11CardContentEntry contentEntry)
        {
            PKCS11ReturnCode retVal = PKCS11ReturnCode.CKR_OK;

            List<PKCS11ObjectContainer> objects = null;

            byte[] reference = null;

            try
            {
                if (wrapper == null)
                {
                    throw new PKCS11Exception("PKCS11 Wrapper Object is invalid", PKCS11ReturnCode.InvalidArguments);
                }

                if (session == 0)
                {
                    throw new PKCS11Exception("PKCS11 session in invalid", PKCS11ReturnCode.InvalidSession);
                }

                if (objCont == null)
                {
                    throw new PKCS11Exception("PKCS11 Object Container is invalid", PKCS11ReturnCode.InvalidArguments);
                }

                if (contentEntry == null)
                {
                    throw new PKCS11Exception("key Container object is invalid", PKCS11ReturnCode.InvalidArguments);
                }

                reference = (byte[])contentEntry.associationReference;

                onObjectDetectedExDelegate olu = (PKCS11Wrapper w, P11TokenDetails d, uint s, ref PKCS11ObjectContainer o, ref bool a, ref P11ObjectDetectedResult r) => FindAssocObject(w, d, s, reference, ref o, ref a, ref r);

                CK_OBJECT[] objectClasses = new CK_OBJECT[] { CK_OBJECT.CKO_CERTIFICATE };

                retVal = PKCS11Utilities.enumerateCardContent(wrapper, tokenDetails, session, objectClasses, P11ENUMERATE.CONTINUE_UNTIL_END, olu, ref objects);
                if ((retVal != PKCS11ReturnCode.CKR_OK) && (retVal != PKCS11ReturnCode.PKCS11ItemNotFound))
                {
                    throw new PKCS11Exception("Failed to find CKO_CERTIFICATE for the Content Entry with the Association ID of '" + AssociationIDString(contentEntry.associationID) + "' due to internal error", retVal);
                }

                else if (retVal == PKCS11ReturnCode.CKR_OK)
                {
                    if (objects != null)
                    {

                        X509Certificate2 x509Cert = null;

                        // The object and the X509Certificate2 are assigned together only after
                        // parsing succeeds, so this method never leaves an entry holding one
                        // without the other.
                        retVal = PKCS11Utilities.P11ObjectContainerToX509Certificate2(objects[0], out x509Cert);
                        if (retVal != PKCS11ReturnCode.CKR_OK)
                        {
                            throw new PKCS11Exception("Failed to create X509Certificate2 instance for the Content Entry with the Association ID of '" + AssociationIDString(contentEntry.associationID) + "' due to internal error", retVal);
                        }

                        contentEntry.certificateObject = objects[0];
                        contentEntry.X509Certificate = x509Cert;
                        contentEntry.contentFlags |= P11ContentEntryFlags.CERTIFICATE;
                    }
                }
                else
                {
                    // PKCS11ItemNotFound lands here; it is logged as a warning and then cleared to
                    // CKR_OK.
                    LogManager.GetCurrentClassLogger()?.Warn("Failed to find an associated CKO_CERTIFICATE object for the Content Entry with the Association ID of '" + AssociationIDString(contentEntry.associationID) + "'");
                    retVal = PKCS11ReturnCode.CKR_OK;
                }
            }

            catch (Exception e)
            {
                string message = null;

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

            return PKCS11ReturnCode.CKR_OK;
        }

        /// <summary>
        /// Thin wrapper around OnAppletHasSpaceAvailable. Any code other than CKR_OK from the hook
        /// is logged and returned unchanged; CKR_OK passes straight through.
        /// </summary>
        protected PKCS11ReturnCode AppletHasSpaceAvailable(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, List<IP11CardContentEntry> existingContentEntries)
        {
            PKCS11ReturnCode retVal = PKCS11ReturnCode.CKR_OK;

            try
            {
                retVal = OnAppletHasSpaceAvailable(wrapper, tokenDetails, existingContentEntries);
                if (retVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("onAppletHasSpaceAvailable failed", retVal);
                }

            }

            catch (Exception e)
            {
                string message = string.Empty;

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

        /// <summary>
        /// Generates an RSA key pair on the token in session and returns its two object handles.
        /// The subclass templates receive associationReference so the new keys can carry the
        /// entry's association. Both templates are destroyed in finally, whether generation
        /// succeeded or not, and on any failure both handles are 0.
        /// </summary>
        protected PKCS11ReturnCode CreateRSAKeyPairAndAssociateWithContentEntry(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, P11ContentEntryKeyDetails keyPairDetails, byte[] associationReference,
                                out uint hPublicKey, out uint hPrivateKey)
        {
            PKCS11ReturnCode retVal = PKCS11ReturnCode.CKR_OK;

            hPublicKey = 0;

            hPrivateKey = 0;

            CK_MECHANISM keyGenMechanism;

            CK_ATTRIBUTE?[] publicAttributes = null;

            CK_ATTRIBUTE?[] privateAttributes = null;

            try
            {
                if (wrapper == null)
                {
                    throw new PKCS11Exception("PKCS11 Wrapper Object is invalid", PKCS11ReturnCode.InvalidArguments);
                }

                if (session == 0)
                {
                    throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.InvalidSession);
                }

                // All three details must be set. For example, a keyPairSize of 0 is refused before
                // any template is built.
                if ((keyPairDetails.keyPairType == P11KeyPairType.P11_KEY_PAIR_TYPE_UNKNOWN) ||
                    (keyPairDetails.keyPairSize == 0) ||
                    (keyPairDetails.P11KeyType == P11KeyType.P11_KEY_TYPE_UNKNOWN))
                {
                    throw new PKCS11Exception("One or more Key Pair Details are invalid", PKCS11ReturnCode.InvalidArguments);
                }

                // CKM_NOT_DEFINED falls back to plain CKM_RSA_PKCS_KEY_PAIR_GEN, which takes no
                // parameter, hence the zero pointer and length. Any other mechanism is used
                // exactly as supplied.
                if (keyPairDetails.KeyPairGenerationMechanism.mechanism == CK_MECHANISM_TYPE.CKM_NOT_DEFINED)
                {
                    keyGenMechanism = new CK_MECHANISM
                    {
                        mechanism = CK_MECHANISM_TYPE.CKM_RSA_PKCS_KEY_PAIR_GEN,
                        pParameter = IntPtr.Zero,
                        ulParameterLen = 0
                    };
                }
                else
                {
                    keyGenMechanism = keyPairDetails.KeyPairGenerationMechanism;
                }

                // The public template is built before the private one. If the private one fails,
                // the finally block still releases the public template.
                retVal = OnCreatePopulatedRSAPublicKeyTemplate(tokenDetails, keyPairDetails, associationReference, out publicAttributes);
                if (retVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("onCreatePopulatedRSAPublicKeyTemplate failed", retVal);
                }

                retVal = OnCreatePopulatedRSAPrivateKeyTemplate(tokenDetails, keyPairDetails, associationReference, out privateAttributes);
                if (retVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("onCreatePopulatedRSAPrivateKeyTemplate failed", retVal);
                }

                // Count<CK_ATTRIBUTE?>() counts every slot, null ones included, so the lengths
                // passed are the full array lengths.
                retVal = wrapper.C_GenerateKeyPair(session, ref keyGenMechanism,
                                                    publicAttributes, (uint)publicAttributes.Count<CK_ATTRIBUTE?>(),
                                                    privateAttributes, (uint)privateAttributes.Count<CK_ATTRIBUTE?>(),
                                                    ref hPublicKey, ref hPrivateKey);
                if (retVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("C_GenerateKeyPair failed", retVal);
                }
            }

            catch (Exception e)
            {
                string message = null;

                // Handles are zeroed here because the failure may come after C_GenerateKeyPair
                // wrote them through ref.
                hPublicKey = 0;
                hPrivateKey = 0;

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

            finally
            {
                if (publicAttributes != null)
                {
                    PKCS11CKAUtils.destroyAttributes(ref publicAttributes);
                }

                if (privateAttributes != null)
                {
                    PKCS11CKAUtils.destroyAttributes(ref privateAttributes);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Runs the overload above, then reads CKA_MODULUS and CKA_PUBLIC_EXPONENT back from the
        /// new public key object and encodes them as an ASN.1 DER public key. If anything after
        /// generation fails, the handles and the key bytes are reported as 0 and null. Nothing here
        /// destroys the key pair already created on the token.
        /// </summary>
        protected PKCS11ReturnCode CreateRSAKeyPairAndAssociateWithContentEntry(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, P11ContentEntryKeyDetails keyPairDetails, byte[] associationReference,
                               out uint hPublicKey, out uint hPrivateKey, out byte[] outASN1PublicKey)
        {
            PKCS11ReturnCode retVal = PKCS11ReturnCode.CKR_OK;

            hPublicKey = 0;

            hPrivateKey = 0;

            outASN1PublicKey = null;

            PKCS11ObjectContainer pubKeyCont = null;

            CK_ATTRIBUTE? cka_modulus = null;

            CK_ATTRIBUTE? cka_public_exponent = null;

            CK_ATTRIBUTE?[] pubKeyAttributeTemplate = null;

            byte[] asn1PubKey = null;

            try
            {
                retVal = CreateRSAKeyPairAndAssociateWithContentEntry(wrapper, tokenDetails, session, keyPairDetails, associationReference, out hPublicKey, out hPrivateKey);
                if (retVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("CreateRSAKeyPairAndAssociateWithKeyContainer(1) failed", retVal);
                }

                // A fresh read template is built for this call; it is released in finally, and the
                // attribute data held by pubKeyCont is cleared there too.
                retVal = PKCS11Utilities.createRSAPublicKeyAttributesTemplate(out pubKeyAttributeTemplate);
                if (retVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("createKeyAttributeTemplate failed", retVal);
                }

                // The attributes are read by the handle just returned, so this works only while
                // the generating session is still open.
                retVal = PKCS11Utilities.getObjectAttributesByObjectHandle(wrapper, session, hPublicKey, pubKeyAttributeTemplate, ref pubKeyCont);
                if (retVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("getObjectAttributesByObjectHandle failed", retVal);
                }

                // Both attributes must be present in the returned container; a missing modulus or
                // exponent is an error.
                retVal = pubKeyCont.findAttribute(CK_ATTRIBUTE_TYPE.CKA_MODULUS, out cka_modulus);
                if (retVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("findAttribute failed", retVal);
                }

                retVal = pubKeyCont.findAttribute(CK_ATTRIBUTE_TYPE.CKA_PUBLIC_EXPONENT, out cka_public_exponent);
                if (retVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("findAttribute failed", retVal);
                }

                retVal = PKCS11Utilities.createASN1DERPublicKey(cka_modulus, cka_public_exponent, out asn1PubKey);
                if (retVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception(" createASN1DERPublicKey failed", retVal);
                }

                // The output is set only after encoding succeeds, so the caller never sees a
                // partial key.
                outASN1PublicKey = asn1PubKey;
            }

            catch (Exception e)
            {
                string message = null;

                hPublicKey = 0;
                hPrivateKey = 0;
                outASN1PublicKey = null;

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

            finally
            {
                if (pubKeyAttributeTemplate != null)
                {
                    PKCS11CKAUtils.destroyAttributes(ref pubKeyAttributeTemplate);
                }

                if (pubKeyCont != null)
                {
                    pubKeyCont.clearAttributes();
                }
            }

            return retVal;
        }

        /// <summary>
        /// Builds an 11-attribute creation template for storing ASN1CertData as a token certificate
        /// object. The object is labelled with label and carries association as its CKA_ID.
        /// CryptoAPI parses the certificate so its issuer, serial number and subject can be copied.
        /// On success the array goes to the caller, who then holds its attributes; on failure the
        /// array is destroyed here and null is returned.
        /// </summary>
        protected PKCS11ReturnCode DefaultCreatePopulatedX509CertificateTemplate(byte[] ASN1CertData, string label, byte[] association, out CK_ATTRIBUTE?[] outX509CertTemplate)
        {
            PKCS11ReturnCode retVal = PKCS11ReturnCode.CKR_OK;

            bool bToken = true;

            bool bPrivate = false;

            CK_ATTRIBUTE? cka = null;

            CK_ATTRIBUTE?[] tempTemplate = null;

            CSCERT_CONTEXT? certDetails = null;

            IntPtr hCert = IntPtr.Zero;

            uint certificateClass = (uint)CK_OBJECT.CKO_CERTIFICATE;

            outX509CertTemplate = null;

            try
            {
                if (ASN1CertData == null)
                {
                    throw new PKCS11Exception("ASN1 Certificate data is invalid", PKCS11ReturnCode.InvalidArguments);
                }

                if (string.IsNullOrWhiteSpace(label))
                {
                    throw new PKCS11Exception("Label argument is invalid", PKCS11ReturnCode.InvalidArguments);
                }

                if (association == null)
                {
                    throw new PKCS11Exception("association argument is invalid", PKCS11ReturnCode.InvalidArguments);
                }

                // Eleven slots, filled 0 to 10 below, and the whole array is returned, so adding
                // an attribute means growing this size.
                tempTemplate = new CK_ATTRIBUTE?[11];

                // A null context means the bytes did not decode as a certificate, and the Win32
                // last error is put into the exception message.
                hCert = CryptoAPI.CertCreateCertificateContext(CryptoAPIDefine.X509_ASN_ENCODING | CryptoAPIDefine.PKCS_7_ASN_ENCODING, ASN1CertData, (uint)ASN1CertData.Length);
                if (hCert == IntPtr.Zero)
                {
                    int lastError = Utilities.GetLastError();

                    throw new PKCS11Exception("CertCreateCertificateContext failed. " + Utilities.GetLastErrorMessage(lastError), PKCS11ReturnCode.GeneralError);
                }

                // pCertInfo points into memory owned by hCert, so the issuer, serial and subject
                // bytes are read below before the finally block frees the context.
                if (CryptoAPI.CERT_CONTEXTPTRtoCSCERT_CONTEXT(hCert, out certDetails) != HSUtils.CommonReturnCode.OK)
                {
                    throw new PKCS11Exception("CERT_CONTEXTPTRtoCSCERT_CONTEXT failed to create CSCERT_CONTEXT from CERT_CONTEXT", PKCS11ReturnCode.GeneralError);
                }

                cka = null;
                retVal = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_CLASS, certificateClass, out cka);
                if (retVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Failed to create CKA_TOKEN attribute", retVal);
                }

                tempTemplate[0] = cka;

                cka = null;
                // CKA_TOKEN true makes the certificate a persistent token object rather than one
                // that ends with the session.
                retVal = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_TOKEN, bToken, out cka);
                if (retVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Failed to create CKA_TOKEN attribute", retVal);
                }

                tempTemplate[1] = cka;

                cka = null;
                // bPrivate is false, so the certificate object is created with CKA_PRIVATE
                // false and can be read without logging in.
                retVal = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_PRIVATE, bPrivate, out cka);
                if (retVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Failed to create CKA_MODIFIABLE attribute", retVal);
                }

                tempTemplate[2] = cka;

                cka = null;
                // The label is stored as ASCII bytes.
                retVal = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_LABEL, label, Encoding.ASCII, out cka);
                if (retVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Failed to create CKA_LABEL attribute", retVal);
                }

                tempTemplate[3] = cka;

                cka = null;
                retVal = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_VALUE, ASN1CertData, out cka);
                if (retVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Failed to create CKA_VALUE attribute", retVal);
                }

                tempTemplate[4] = cka;

                cka = null;
                // 0 is the PKCS#11 certificate type CKC_X_509.
                retVal = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_CERTIFICATE_TYPE, (uint)0, out cka);
                if (retVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Failed to create CKA_VALUE attribute", retVal);
                }

                tempTemplate[5] = cka;

                cka = null;
                // Issuer, serial number and subject are copied as the raw byte blobs CryptoAPI
                // holds in CERT_INFO, each using the length reported beside its pointer.
                retVal = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_ISSUER, ConversionUtilities.IntPtrToByteArray(((CSCERT_CONTEXT)certDetails).pCertInfo.Issuer.pbData, (int)((CSCERT_CONTEXT)certDetails).pCertInfo.Issuer.cbData), out cka);
                if (retVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Failed to create CKA_ISSUER attribute", retVal);
                }

                tempTemplate[6] = cka;

                cka = null;
                retVal = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_SERIAL_NUMBER, ConversionUtilities.IntPtrToByteArray(((CSCERT_CONTEXT)certDetails).pCertInfo.SerialNumber.pbData, (int)((CSCERT_CONTEXT)certDetails).pCertInfo.SerialNumber.cbData), out cka);
                if (retVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Failed to create CKA_VALUE attribute", retVal);
                }

                tempTemplate[7] = cka;

                cka = null;
                retVal = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_SUBJECT, ConversionUtilities.IntPtrToByteArray(((CSCERT_CONTEXT)certDetails).pCertInfo.Subject.pbData, (int)((CSCERT_CONTEXT)certDetails).pCertInfo.Subject.cbData), out cka);
                if (retVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Failed to create CKA_ISSUER attribute", retVal);
                }

                tempTemplate[8] = cka;

                cka = null;
                // The association bytes go into CKA_ID unchanged.
                retVal = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_ID, association, out cka);
                if (retVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Failed to create CKA_ID attribute", retVal);
                }

                tempTemplate[9] = cka;

                cka = null;
                // CKA_MODIFIABLE takes its value from bToken, so the object is created modifiable.
                retVal = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_MODIFIABLE, bToken, out cka);
                if (retVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Failed to create CKA_MODIFIABLE attribute", retVal);
                }

                tempTemplate[10] = cka;

                outX509CertTemplate = tempTemplate;
            }

            catch (Exception e)
            {
                string message = null;

                outX509CertTemplate = null;

                // A partly filled template is destroyed on failure, so the caller never has to
                // release anything when the result is an error.
                if (tempTemplate != null)
                {
                    PKCS11CKAUtils.destroyAttributes(ref tempTemplate);
                }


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

            finally
            {
                // The context is freed on success and on failure alike.
                if (hCert != IntPtr.Zero)
                {
                    CryptoAPI.CertFreeCertificateContext(hCert);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Derives a display label from the certificate: the subject's CN followed by 's, then the
        /// issuer's O when present, then " ID". For subject "CN=Test User, O=Unit" and issuer
        /// "CN=Root, O=Example CA", the label is "Test User's Example CA ID". With no O in the
        /// issuer, it is "Test User's ID". Bytes that X509Certificate2 cannot parse give
        /// GeneralError and an empty label.
        /// </summary>
        protected PKCS11ReturnCode DefaultCreateCertificateLabel(byte[] ASN1CertData, out string outLabel)
        {
            PKCS11ReturnCode retVal = PKCS11ReturnCode.CKR_OK;

            outLabel = string.Empty;

            try
            {
                X509Certificate2 x509Cert = new X509Certificate2(ASN1CertData);

                // The "|$" alternative lets the match always succeed. With no CN= present it
                // matches the empty end of the string, group 1 is empty, and the label starts with
                // "'s". The captured value stops at the first comma.
                string commonName = Regex.Match(x509Cert.Subject, "CN=([^\\,]{0,})|$").Groups[1].ToString();

                // The same pattern is applied to the issuer, so the organisation in the label is
                // the issuer's, not the subject's.
                string org = Regex.Match(x509Cert.Issuer, "O=([^\\,]{0,})|$").Groups[1].ToString();

                string label = commonName + "\'s";

                // A blank organisation is left out together with its separating space.
                if (!string.IsNullOrWhiteSpace(org))
                {
                    label = label + " " + org;
                }

                label += " ID";

                outLabel = label;
            }

            catch (Exception e)
            {
                string message = null;

                outLabel = string.Empty;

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

        /// <summary>
        /// Maps four WinSCard results to PKCS#11 codes: an invalid parameter, a communication
        /// error, a blocked CHV to CKR_PIN_LOCKED, and a wrong CHV to CKR_PIN_INCORRECT. Every
        /// other value, success included, becomes GeneralError, so callers test for success before
        /// mapping.
        /// </summary>
        protected PKCS11ReturnCode SCardReturnCodeToPKCS11ReturnCode(SCardFunctionReturnCodes scRes)
        {
            PKCS11ReturnCode retVal = PKCS11ReturnCode.GeneralError;

            switch (scRes)
            {
                case SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER:
                {
                    retVal = PKCS11ReturnCode.InvalidArguments;
                    break;
                }
                case SCardFunctionReturnCodes.SCARD_F_COMM_ERROR:
                {
                    retVal = PKCS11ReturnCode.CommunicationError;
                    break;
                }
                case SCardFunctionReturnCodes.SCARD_W_CHV_BLOCKED:
                {
                    retVal = PKCS11ReturnCode.CKR_PIN_LOCKED;
                    break;
                }
                case SCardFunctionReturnCodes.SCARD_W_WRONG_CHV:
                {
                    retVal = PKCS11ReturnCode.CKR_PIN_INCORRECT;
                    break;
                }
                default:
                {
                    retVal = PKCS11ReturnCode.GeneralError;
                    break;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Lets an assigned handler refresh or replace the session handle, which is passed by ref.
        /// Without a handler the handle is left as it is and CKR_OK is returned.
        /// </summary>
        public PKCS11ReturnCode OnUpdateCryptokiSession(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, ref uint session)
        {
            if (OnUpdateCryptokiSessionEvent != null)
            {
                // The handler's return code is passed through unchanged, and the caller keeps
                // using whatever session value it wrote back.
                return OnUpdateCryptokiSessionEvent(wrapper, tokenDetails, ref session);
            }
            return PKCS11ReturnCode.CKR_OK;
        }
    }
}
