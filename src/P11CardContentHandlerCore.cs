/*
 * Manages keys, certificates and related objects on a PKCS #11 token by grouping them under an
 * association ID. Card-specific work goes to an IP11CardContentProcessor supplied through
 * Initialize. Initialize must succeed first: it stores the processor, runs the OnInitialize hook
 * under a lock, and only then marks the handler ready; no processor hook is reached until that
 * flag is set. Each public method validates its inputs, calls one processor hook or a chain of
 * them, and returns a PKCS11ReturnCode instead of letting an exception escape. Lookups all pass
 * through SearchForAssociatedCardContentEntries, key-pair creation checks for an existing ID
 * before generating keys and a CSR, and certificate import finds the existing entry before
 * creating the certificate object with C_CreateObject.
 */
using HSPKCS11Wrapper;
using HSUtils;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace HSPKCS11Utils
{
    //-------------------------------------------------------------------------------------
    //
    // An object that handles the management of Smart Card Content via PKCS #11 using
    // Smart Card goups that layer an additional association level on top of normal
    // Cryptoki Session management (i.e Public and Private objects) in order to support
    // strongly related content such as Key Pair & X509 Certificates...
    //
    //-------------------------------------------------------------------------------------

    public abstract class P11CardContentHandlerCore
    {

        //-----------------------------------------------------------------------------
        // Protected Constants
        //-----------------------------------------------------------------------------
        protected static string _CSRBeginHeader = "-----BEGIN CERTIFICATE REQUEST-----";
        protected static string _CSREndHeader   = "-----END CERTIFICATE REQUEST-----";
        /// <summary>
        /// Certificate PEM markers. The Base64 certificate import removes both of them, together
        /// with CR and LF characters, before decoding, so PEM text and bare Base64 text are both
        /// accepted.
        /// </summary>
        protected static string _CertEndHeader  = "-----END CERTIFICATE-----";
        protected static string _CertBeginHeader = "-----BEGIN CERTIFICATE-----";
        
        //-----------------------------------------------------------------------------
        // Protected Instance Members
        //-----------------------------------------------------------------------------
        protected IP11CardContentProcessor _processor;
        /// <summary>
        /// Set true only after OnInitialize returns CKR_OK, and reset to false when Initialize
        /// catches an exception. Every path that reaches a processor hook checks it first. It is
        /// read without taking _guard.
        /// </summary>
        protected bool _isInitialized;
        /// <summary>
        /// Held for the whole of Initialize, so two concurrent first calls cannot both run
        /// OnInitialize. No other method in this class takes this lock.
        /// </summary>
        protected object _guard = new object();

        //-----------------------------------------------------------------------------
        // Public Constructors & Destructors 
        //-----------------------------------------------------------------------------
        public P11CardContentHandlerCore() {
            // The handler starts unusable, with no processor and the flag false. Operations that
            // get as far as the initialization check fail with CKR_INITIALIZATION_FAILED until
            // Initialize succeeds.
            _processor = null;
            _isInitialized = false;
        }

        
        //------------------------------------------------------------------------------
        // PCKSC#11 v2.40/Base Cryptographic Profile v7.0 Capabilty Handlers...
        //------------------------------------------------------------------------------

        //-----------------------------------------------------------------------------
        // @Core
        //-----------------------------------------------------------------------------
        public PKCS11ReturnCode Initialize(IP11CardContentProcessor processor) {

            // Stores the processor and runs the OnInitialize hook. After one successful call,
            // later calls return CKR_OK at once without touching the stored processor, so a
            // different processor passed later is ignored. The whole body runs under _guard.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            lock (_guard) {
                try {
                    if (_isInitialized)
                    { 
                        // The early return leaves from inside the try, so the lock is released and
                        // nothing is logged.
                        return PKCS11ReturnCode.CKR_OK; 
                    }
                    
                    // The processor is stored before the hook runs, so an OnInitialize override
                    // can already use it. It stays stored even if the hook fails; only the flag
                    // records the failure.
                    _processor = processor;
                    returnCode = OnInitialize();
                    if (returnCode == PKCS11ReturnCode.CKR_OK)
                    {
                        LogManager.GetCurrentClassLogger()?.Debug("Initialized Card Content Handler Core.");
                        // The flag is set last, so it becomes true only once the hook has reported
                        // CKR_OK.
                        _isInitialized = true;
                    }
                    else
                    {
                        if (returnCode == PKCS11ReturnCode.CKR_OK)
                        {
                            returnCode = PKCS11ReturnCode.CKR_INITIALIZATION_FAILED;
                        }
                        // A failing hook is turned into an exception so that the shared catch
                        // block logs it and resets the flag. The hook's own code is what
                        // Initialize returns.
                        throw new PKCS11Exception("Failed to Initialize Card Content Handler Core",
                                                  returnCode);
                    }

                    
                } catch (Exception e)
                {
                    // Reached both when the hook returns a failure code and when the hook throws.
                    // The flag goes back to false, so a caller may call Initialize again and the
                    // hook will run again.
                    _isInitialized = false;

                    string message;

                    // This is an exact type comparison. An exception derived from PKCS11Exception
                    // does not match, so it is reported as CKR_GENERAL_ERROR and its own code is
                    // lost. Every catch block in this class uses the same test.
                    if (e.GetType() == typeof(PKCS11Exception))
                    {
                        returnCode = (e as PKCS11Exception).returnCode;
                        message = "PKCS#11 Exception Occurred - " + e.Message;
                    }
                    else
                    {
                        // Any other exception, such as a NullReferenceException or an index error
                        // from the runtime, becomes CKR_GENERAL_ERROR. Only its message survives,
                        // and only in the log.
                        returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                        message = "Exception Occurred - " + e.Message + ".";
                    }
                    LogManager.GetCurrentClassLogger()?.Error(message);
                }
            }
            
            return returnCode;
        }

        //-----------------------------------------------------------------------------
        // @Live
        //-----------------------------------------------------------------------------
        public PKCS11ReturnCode GetActiveApplet(
                PKCS11Wrapper wrapper,
                P11TokenDetails tokenDetails,
                out SmartCardInfo.IAppletInfo outAppletInfo)
        {
            // Asks the processor which applet is active. The checks run in a fixed order: flag,
            // wrapper, tokenDetails, processor. When several inputs are bad, the first failing
            // check decides the code. For example, an uninitialized handler called with a null
            // wrapper returns CKR_INITIALIZATION_FAILED, not CKR_ARGUMENTS_BAD.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            SmartCardInfo.IAppletInfo appletInfo = null;
            try
            {
                if (!_isInitialized)
                {
                    throw new PKCS11Exception(
                            "Card Content Handler Core environment not initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }

                if (wrapper == null)
                {
                    throw new PKCS11Exception("wrapper arguments is null",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                }

                if (tokenDetails == null)
                {
                    throw new PKCS11Exception("tokenDetails argument is invalid",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                // The flag check alone does not cover this case. Initialize never checks its
                // processor argument, so it succeeds with a null processor whenever OnInitialize
                // returns CKR_OK.
                if (_processor == null)
                {
                    throw new PKCS11Exception(
                            "P11 Card Content Processor is invalid. Was the environment correctly initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }

                // The processor fills appletInfo. A non-OK code is rethrown so that it is logged
                // and reaches the caller unchanged through the catch block.
                returnCode = _processor.OnGetActiveApplet(wrapper, tokenDetails, out appletInfo);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("CSP Processor OnGetActiveApplet failed", returnCode);
                }

            } catch (Exception e)
            {
                string message;
                // Whatever the processor wrote is dropped on failure, so an error code always
                // comes with a null applet description.
                appletInfo = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = (e as PKCS11Exception).returnCode;
                    message = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    message = "Exception Occurred - " + e.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(message);

            } finally
            {
                // Assigning the out parameter in finally meets C#'s definite-assignment rule on
                // every path, including the catch path, where it hands back null.
                outAppletInfo = appletInfo;
            }
            return returnCode;
        }


        //-----------------------------------------------------------------------------
        // @Live
        //-----------------------------------------------------------------------------
        public PKCS11ReturnCode SetActiveApplet(
                PKCS11Wrapper wrapper,
                P11TokenDetails tokenDetails,
                SmartCardInfo.IAppletInfo appletInfo)
        {
            // Forwards the applet choice to the processor after the same ordered checks as
            // GetActiveApplet. appletInfo itself is not checked, so a null value reaches the
            // processor unchanged.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            try
            {
                if (!_isInitialized)
                {
                    throw new PKCS11Exception(
                            "Card Content Handler Core environment not initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }

                if (wrapper == null)
                {
                    throw new PKCS11Exception("wrapper arguments is null",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                }

                if (tokenDetails == null)
                {
                    throw new PKCS11Exception("tokenDetails argument is invalid",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (_processor == null)
                {
                    throw new PKCS11Exception(
                            "P11 Card Content Processor is invalid. Was the environment correctly initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }

                // Only the returned code matters here; nothing on this object records which applet
                // was chosen.
                returnCode = _processor.OnSetActiveApplet(wrapper, tokenDetails, appletInfo);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("CSP Processor OnSetActiveApplet failed", returnCode);
                }

            } catch (Exception e)
            {
                string message;
                if (e.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = (e as PKCS11Exception).returnCode;
                    message = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    message = "Exception Occurred - " + e.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(message);
            }

            return returnCode;
        }

        //-----------------------------------------------------------------------------
        // @Debug
        //-----------------------------------------------------------------------------
        public PKCS11ReturnCode GetSerialNumber(
                PKCS11Wrapper wrapper,
                P11TokenDetails tokenDetails,
                uint session,
                out string serialNumber)
        {
            // Reads the serial number through the processor. Unlike the applet calls, this method
            // takes a session and rejects handle 0 with CKR_SESSION_HANDLE_INVALID, checked before
            // tokenDetails. Handle 0 is the invalid handle value in PKCS #11.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            string tmpSerialNumber = null;

            try
            {
                if (!_isInitialized)
                {
                    throw new PKCS11Exception(
                            "Card Content Handler Core environment not initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }

                if (wrapper == null)
                {
                    throw new PKCS11Exception("wrapper arguments is null",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                }

                if (session == 0)
                {
                    throw new PKCS11Exception("session is invalid",
                            PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                }

                if (tokenDetails == null)
                {
                    throw new PKCS11Exception("tokenDetails argument is invalid",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (_processor == null)
                {
                    throw new PKCS11Exception(
                            "P11 Card Content Processor is invalid. Was the environment correctly initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }

                // The processor writes into a local variable; only the finally block copies it to
                // the caller.
                returnCode = _processor.OnGetSerialNumber(wrapper, tokenDetails, session,
                        out tmpSerialNumber);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("CSP Processor onGetSerialNumber failed", returnCode);
                }

            } catch (Exception e)
            {
                string message;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = (e as PKCS11Exception).returnCode;
                    message = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    message = "Exception Occurred - " + e.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(message);

            }
            finally
            {
                // The catch block does not clear tmpSerialNumber. After a non-OK code it may still
                // hold whatever the processor wrote, so callers should read serialNumber only when
                // CKR_OK comes back.
                serialNumber = tmpSerialNumber;
            }

            return returnCode;
        }

        //-----------------------------------------------------------------------------
        // @Debug/Config
        //-----------------------------------------------------------------------------
        public PKCS11ReturnCode ChangeUserPin(
                PKCS11Wrapper wrapper,
                P11TokenDetails tokenDetails,
                uint session,
                string oldPin,
                string newPin)
        {
            // Changes the user PIN through the processor's user-PIN hook. Neither PIN string is
            // checked here; null, empty or length rules are left to the processor and the token.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            try
            {
                if (!_isInitialized)
                {
                    throw new PKCS11Exception(
                            "Card Content Handler Core environment not initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }

                if (wrapper == null)
                {
                    throw new PKCS11Exception("wrapper arguments is null",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                }

                if (session == 0)
                {
                    throw new PKCS11Exception("session is invalid",
                            PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                }

                if (tokenDetails == null)
                {
                    throw new PKCS11Exception("tokenDetails argument is invalid",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (_processor == null)
                {
                    throw new PKCS11Exception(
                            "P11 Card Content Processor is invalid. Was the environment correctly initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }

                // Any non-OK code from the processor is logged and passed back unchanged through
                // the catch block.
                returnCode = _processor.OnChangeUserPinNumber(wrapper, tokenDetails, session, oldPin, newPin);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("CSP Processor onChangeUserPinNumber failed", returnCode);
                }

            } catch (Exception e)
            {
                string message;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = (e as PKCS11Exception).returnCode;
                    message = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    message = "Exception Occurred - " + e.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(message);
            }

            return returnCode;
        }

        //-----------------------------------------------------------------------------
        // @Debug/Config
        //-----------------------------------------------------------------------------
        public PKCS11ReturnCode ChangeAdminPin(
                PKCS11Wrapper wrapper,
                P11TokenDetails tokenDetails,
                uint session,
                string oldPin,
                string newPin)
        {
            // Follows the same flow as ChangeUserPin but calls the processor's admin-PIN hook. The
            // two methods differ only in the hook they call and the text of their failure message.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;

            try
            {
                if (!_isInitialized)
                {
                    throw new PKCS11Exception(
                            "Card Content Handler Core environment not initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }

                if (wrapper == null)
                {
                    throw new PKCS11Exception("wrapper arguments is null",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                }

                if (session == 0)
                {
                    throw new PKCS11Exception("session is invalid",
                            PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                }

                if (tokenDetails == null)
                {
                    throw new PKCS11Exception("tokenDetails argument is invalid",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (_processor == null)
                {
                    throw new PKCS11Exception(
                            "P11 Card Content Processor is invalid. Was the environment correctly initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }

                returnCode = _processor.OnChangeAdminPinNumber(wrapper, tokenDetails, session, oldPin, newPin);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("CSP Processor onChangeAdminPinNumber failed",
                            returnCode);
                }

            } catch (Exception e)
            {
                string message;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = (e as PKCS11Exception).returnCode;
                    message = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    message = "Exception Occurred - " + e.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(message);
            }

            return returnCode;
        }

        //-----------------------------------------------------------------------------
        // @Config
        //-----------------------------------------------------------------------------
        public PKCS11ReturnCode UnblockUserPin(
                PKCS11Wrapper wrapper,
                P11TokenDetails tokenDetails,
                uint session,
                string adminPin,
                string newPin)
        {
            // Passes the admin PIN and the new user PIN to the processor's unblock hook.
            // Validation covers only the handler state, wrapper, session, tokenDetails and
            // processor; both PIN strings go through unchecked.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;

            try
            {
                if (!_isInitialized)
                {
                    throw new PKCS11Exception(
                            "Card Content Handler Core environment not initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }

                if (wrapper == null)
                {
                    throw new PKCS11Exception("wrapper arguments is null",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                }

                if (session == 0)
                {
                    throw new PKCS11Exception("session is invalid",
                            PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                }

                if (tokenDetails == null)
                {
                    throw new PKCS11Exception("tokenDetails argument is invalid",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (_processor == null)
                {
                    throw new PKCS11Exception(
                            "P11 Card Content Processor is invalid. Was the environment correctly initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }

                returnCode = _processor.OnUnblockUserPinNumber(wrapper, tokenDetails, session,
                        adminPin, newPin);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("CSP Processor onUnblockUserPinNumber failed",
                            returnCode);
                }

            } catch (Exception e)
            {
                string message;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = (e as PKCS11Exception).returnCode;
                    message = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    message = "Exception Occurred - " + e.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(message);
            }

            return returnCode;

        }

        //-----------------------------------------------------------------------------
        // @SmartCard
        //-----------------------------------------------------------------------------
        public PKCS11ReturnCode VerifyPin(
                PKCS11Wrapper wrapper,
                P11TokenDetails tokenDetails,
                ref uint session,
                CK_USER_TYPE userType,
                string pinNumber,
                ref int retries)
        {
            // retries is set to -1 before any check, so every early failure reports -1. Only the
            // processor can overwrite it, through the ref argument.
            retries = -1;
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;

            try
            {
                if (!_isInitialized)
                {
                    throw new PKCS11Exception(
                            "Card Content Handler Core environment not initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }

                if (wrapper == null)
                {
                    throw new PKCS11Exception("wrapper arguments is null",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                }

                if (session == 0)
                {
                    throw new PKCS11Exception("session is invalid",
                            PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                }

                if (tokenDetails == null)
                {
                    throw new PKCS11Exception("tokenDetails argument is invalid",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (_processor == null)
                {
                    throw new PKCS11Exception(
                            "P11 Card Content Processor is invalid. Was the environment correctly initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }

                // session is taken by ref here, but the processor receives a copy of its value.
                // This method therefore never changes the caller's session handle.
                returnCode = _processor.OnVerifySmartCardPin(wrapper, tokenDetails, session, userType, pinNumber, ref retries);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("CSP Processor onUnblockUserPinNumber failed", 
                        returnCode);
                }

            } catch (Exception e)
            {
                string message;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = (e as PKCS11Exception).returnCode;
                    message = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    message = "Exception Occurred - " + e.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(message);
            }

            return returnCode;
        }

        //-----------------------------------------------------------------------------
        // @Session
        //-----------------------------------------------------------------------------
        public PKCS11ReturnCode UpdateCryptokiSession(
                PKCS11Wrapper wrapper,
                P11TokenDetails tokenDetails,
                ref uint session)
        {
            // Lets the processor change the caller's session handle: session is passed by ref from
            // the caller through to the processor, so it may hold a different handle on return. A
            // handle of 0 is rejected before the processor is called.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;

            try
            {
                if (!_isInitialized)
                {
                    throw new PKCS11Exception(
                            "Card Content Handler Core environment not initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }

                if (wrapper == null)
                {
                    throw new PKCS11Exception("wrapper arguments is null",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                }

                if (session == 0)
                {
                    throw new PKCS11Exception("session is invalid",
                            PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                }

                if (tokenDetails == null)
                {
                    throw new PKCS11Exception("tokenDetails argument is invalid",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (_processor == null)
                {
                    throw new PKCS11Exception(
                            "P11 Card Content Processor is invalid. Was the environment correctly initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }

                // If the processor writes a new handle and then returns a non-OK code, the caller
                // still sees the new handle, because the catch block does not undo the ref write.
                returnCode = _processor.OnUpdateCryptokiSession(wrapper, tokenDetails, ref session);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("CSP Processor onUnblockUserPinNumber failed",
                            returnCode);
                }

            } catch (Exception e)
            {
                string message;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = (e as PKCS11Exception).returnCode;
                    message = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    message = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(message);
            }

            return returnCode;

        }
        
        //-----------------------------------------------------------------------------
        //  @Content
        //-----------------------------------------------------------------------------
        public PKCS11ReturnCode GetFirstAssociatedCardContentEntry(
                PKCS11Wrapper wrapper,
                P11TokenDetails tokenDetails,
                uint session,
                out IP11CardContentEntry outContentEntry)
        {
            // Passes GET_ALL_CONTENT as the content type. The full overload then masks it with
            // GET_CONTENT_MASK.
            return GetFirstAssociatedCardContentEntry(wrapper,
                    tokenDetails,
                    session,
                    P11CONTENTSRCH.GET_ALL_CONTENT,
                    out outContentEntry);
        }

        //-----------------------------------------------------------------------------
        //  @Content
        //-----------------------------------------------------------------------------
        public PKCS11ReturnCode GetFirstAssociatedCardContentEntry(
                PKCS11Wrapper wrapper,
                P11TokenDetails tokenDetails,
                uint session,
                P11CONTENTSRCH contentType,
                out IP11CardContentEntry outContentEntry)
        {
            // Returns one entry from a SRCH_FIRST search with no association ID. contentType is
            // masked with GET_CONTENT_MASK before it is OR-ed with SRCH_FIRST, so only the bits
            // inside that mask survive from the caller's value.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            List<IP11CardContentEntry> contentEntries = null;
            outContentEntry = null;

            try
            {
                if (!_isInitialized)
                {
                    throw new PKCS11Exception(
                            "Card Content Handler Core environment not initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }

                if (wrapper == null)
                {
                    throw new PKCS11Exception("wrapper arguments is null",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                }

                if (session == 0)
                {
                    throw new PKCS11Exception("session is invalid",
                            PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                }

                if (tokenDetails == null)
                {
                    throw new PKCS11Exception("tokenDeta",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                // No association ID is passed, so this method does not narrow the search by ID.
                returnCode = SearchForAssociatedCardContentEntries(wrapper,
                        tokenDetails,
                        session,
                        null,
                        (P11CONTENTSRCH.SRCH_FIRST | (contentType & P11CONTENTSRCH.GET_CONTENT_MASK)),
                        ref contentEntries);
                // The search helper returns CKR_OBJECT_HANDLE_INVALID and CKR_ARGUMENTS_BAD_DATA
                // without raising, but this method treats both as failures. Each reaches the
                // caller as that same code, with the out entry null.
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("searchForAssociatedCardContentEntries failed",
                            returnCode);
                }

                // Index 0 assumes the search returned at least one entry. An empty list raises
                // ArgumentOutOfRangeException and a null list raises NullReferenceException;
                // either one comes back as CKR_GENERAL_ERROR.
                outContentEntry = contentEntries[0];

            } catch (Exception e)
            {
                string message;
                outContentEntry = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = (e as PKCS11Exception).returnCode;
                    message = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    message = "Exception Occurred - " + e.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(message);
            }

            return returnCode;
        }

        //-----------------------------------------------------------------------------
        //  @Content
        //-----------------------------------------------------------------------------
        public PKCS11ReturnCode GetAllAssociatedCardContentEntries(
                PKCS11Wrapper wrapper,
                P11TokenDetails tokenDetails,
                uint session,
                out List<IP11CardContentEntry> contentEntries)
        {
            // Forwards with GET_ALL_CONTENT as the content type.
            return GetAllAssociatedCardContentEntries(wrapper,
                    tokenDetails,
                    session,
                    P11CONTENTSRCH.GET_ALL_CONTENT,
                    out contentEntries);
        }

        //-----------------------------------------------------------------------------
        //  @Content
        //-----------------------------------------------------------------------------
        public PKCS11ReturnCode GetAllAssociatedCardContentEntries(
                PKCS11Wrapper wrapper,
                P11TokenDetails tokenDetails,
                uint session,
                P11CONTENTSRCH contentType,
                out List<IP11CardContentEntry> contentEntries)
        {
            // Collects every entry of the masked content type with a SRCH_ALL search. The local
            // list starts null, and the search helper then takes the processor's list as is
            // instead of appending to an existing one.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            List<IP11CardContentEntry> outContentEntries = null;
            contentEntries = null;

            try
            {
                if (!_isInitialized)
                {
                    throw new PKCS11Exception(
                            "Card Content Handler Core environment not initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }

                if (wrapper == null)
                {
                    throw new PKCS11Exception("wrapper arguments is null",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                }

                if (session == 0)
                {
                    throw new PKCS11Exception("session is invalid",
                            PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                }

                if (tokenDetails == null)
                {
                    throw new PKCS11Exception("tokenDetails is invalid",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                returnCode = SearchForAssociatedCardContentEntries(wrapper,
                        tokenDetails,
                        session,
                        null,
                        P11CONTENTSRCH.SRCH_ALL | (contentType & P11CONTENTSRCH.GET_CONTENT_MASK),
                        ref outContentEntries);

                // CKR_ARGUMENTS_BAD_DATA passes without an exception: the caller gets that code,
                // contentEntries stays null and nothing is logged. CKR_OBJECT_HANDLE_INVALID, also
                // let through by the search helper, is thrown here and logged.
                if (returnCode == PKCS11ReturnCode.CKR_OK)
                {
                    contentEntries = outContentEntries;
                }
                else
                {
                    if (returnCode != PKCS11ReturnCode.CKR_ARGUMENTS_BAD_DATA)
                    {
                        throw new PKCS11Exception(
                                "searchForAssociatedCardContentEntries failed",
                                returnCode);
                    }
                }

            } catch (Exception e)
            {
                // Every failure clears the out list, so a non-null list only ever comes with
                // CKR_OK.
                contentEntries = null;
                string message;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = (e as PKCS11Exception).returnCode;
                    message = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    message = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(message);
            }

            return returnCode;

        }

        //-----------------------------------------------------------------------------
        //  @Content
        //-----------------------------------------------------------------------------
        public PKCS11ReturnCode GetFirstAssociatedCardContentEntryByAssociationID(
                PKCS11Wrapper wrapper,
                P11TokenDetails tokenDetails,
                uint session,
                byte[] associationID,
                bool partial,
                out IP11CardContentEntry outContentEntry)
        {

            // Forwards with GET_ALL_CONTENT, so the lookup covers every content type.
            return GetFirstAssociatedCardContentEntryByAssociationID(wrapper,
                    tokenDetails,
                    session,
                    associationID,
                    partial,
                    P11CONTENTSRCH.GET_ALL_CONTENT,
                    out outContentEntry);

        }

        //-----------------------------------------------------------------------------
        //  @Content
        //-----------------------------------------------------------------------------
        public PKCS11ReturnCode GetFirstAssociatedCardContentEntryByAssociationID(
                PKCS11Wrapper wrapper,
                P11TokenDetails tokenDetails,
                uint session,
                byte[] associationID,
                bool partial,
                P11CONTENTSRCH contentType,
                out IP11CardContentEntry outContentEntry)
        {

            // Finds one entry by association ID. partial selects SRCH_PARTIAL instead of
            // SRCH_EXACT_MATCH; the matching itself is done by the processor. contentType is
            // masked with GET_CONTENT_MASK, as in the search without an ID.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            List<IP11CardContentEntry> contentEntries = null;
            outContentEntry = null;

            try
            {

                if (!_isInitialized)
                {
                    throw new PKCS11Exception(
                            "Card Content Handler Core environment not initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }

                if (wrapper == null)
                {
                    throw new PKCS11Exception("wrapper arguments is null",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                }

                if (session == 0)
                {
                    throw new PKCS11Exception("session is invalid",
                            PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                }

                if (tokenDetails == null)
                {
                    throw new PKCS11Exception("tokenDeta",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                // An empty ID is rejected just like a null one. The code is
                // CKR_ARGUMENTS_BAD_INVALID_LABEL rather than CKR_ARGUMENTS_BAD, so callers can
                // tell a bad ID apart from a bad wrapper or token.
                if (associationID == null || associationID.Length == 0)
                {
                    throw new PKCS11Exception("Key Container Name is invalid",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD_INVALID_LABEL);
                }

                returnCode = SearchForAssociatedCardContentEntries(wrapper,
                        tokenDetails,
                        session,
                        associationID,
                        ((partial == true ? P11CONTENTSRCH.SRCH_PARTIAL : P11CONTENTSRCH.SRCH_EXACT_MATCH) |
                        (contentType & P11CONTENTSRCH.GET_CONTENT_MASK)),
                        ref contentEntries);
                // A not-found or empty-card result from the search helper is rethrown with its
                // code unchanged. The byte-array certificate import depends on receiving exactly
                // those two codes.
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("searchForAssociatedCardContentEntries failed",
                            returnCode);
                }

                // As in the search without an ID, a CKR_OK search that returns an empty or null
                // list ends here as CKR_GENERAL_ERROR.
                outContentEntry = contentEntries[0];

            } catch (Exception e)
            {

                outContentEntry = null;
                string message;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = (e as PKCS11Exception).returnCode;
                    message = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    message = "Exception Occurred - " + e.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(message);
            }

            return returnCode;

        }

        //-----------------------------------------------------------------------------
        //  @Content
        //-----------------------------------------------------------------------------
        public PKCS11ReturnCode GetAllAssociatedCardContentEntriesByassociationID(
                PKCS11Wrapper wrapper,
                P11TokenDetails tokenDetails,
                uint session,
                byte[] associationID,
                bool partial,
                out List<IP11CardContentEntry> outContentEntries)
        {
            // Forwards to GetAllAssociatedCardContentEntriesByAssociationID with GET_ALL_CONTENT
            // filled in as the content type.
            return GetAllAssociatedCardContentEntriesByAssociationID(wrapper,
                    tokenDetails,
                    session,
                    associationID,
                    partial,
                    P11CONTENTSRCH.GET_ALL_CONTENT,
                    out outContentEntries);
        }

        //-----------------------------------------------------------------------------
        //  @Content
        //-----------------------------------------------------------------------------
        public PKCS11ReturnCode GetAllAssociatedCardContentEntriesByAssociationID(
                PKCS11Wrapper wrapper,
                P11TokenDetails tokenDetails,
                uint session,
                byte[] associationID,
                bool partial,
                P11CONTENTSRCH contentType,
                out List<IP11CardContentEntry> outContentEntries)
        {
            // Collects every entry for one association ID. Unlike
            // GetAllAssociatedCardContentEntries, this method throws and logs every non-OK search
            // result, CKR_ARGUMENTS_BAD_DATA included. contentType is masked with GET_ALL_CONTENT,
            // not GET_CONTENT_MASK, before it is combined with the match mode.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            List<IP11CardContentEntry> contentEntries = null;
            outContentEntries = null;

            try
            {
                if (!_isInitialized)
                {
                    throw new PKCS11Exception(
                            "Card Content Handler Core environment not initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }

                if (wrapper == null)
                {
                    throw new PKCS11Exception("One or more calling arguments is null",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                }

                if (session == 0)
                {
                    throw new PKCS11Exception("session is invalid",
                            PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                }

                if (tokenDetails == null)
                {
                    throw new PKCS11Exception("tokenDetails argument is invalid",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (associationID == null || associationID.Length == 0)
                {
                    throw new PKCS11Exception("Key Container Name is invalid",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD_INVALID_LABEL);
                }

                returnCode = SearchForAssociatedCardContentEntries(wrapper,
                        tokenDetails,
                        session,
                        associationID,
                        ((partial == true ? P11CONTENTSRCH.SRCH_PARTIAL : P11CONTENTSRCH.SRCH_EXACT_MATCH) |
                        (contentType & P11CONTENTSRCH.GET_ALL_CONTENT)),
                        ref contentEntries);
                if (returnCode == PKCS11ReturnCode.CKR_OK)
                {
                    outContentEntries = contentEntries;
                }
                else
                {
                    throw new PKCS11Exception("searchForAssociatedCardContentEntries failed",
                            returnCode);
                }

            } catch (Exception e)
            {
                outContentEntries = null;
                string message;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = (e as PKCS11Exception).returnCode;
                    message = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    message = "Exception Occurred - " + e.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(message);
            }

            return returnCode;
        }


        //-----------------------------------------------------------------------------
        // @Cucumber Central
        //-----------------------------------------------------------------------------
        public PKCS11ReturnCode EnumerateAssociatedCardContentEntriesHaltIfMatchFound(
                PKCS11Wrapper wrapper,
                P11TokenDetails tokenDetails,
                uint session,
                string associationID,
                P11CONTENTSRCH content,
                out List<IP11CardContentEntry> outContentEntries)
        {
            // String front end for the duplicate check. A null, empty or whitespace-only ID
            // becomes a null byte array, and the byte overload then skips the comparison and just
            // lists entries. Other IDs are encoded as ASCII, where every non-ASCII character
            // becomes '?', so two IDs that differ only in such characters end up equal.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            byte[] ba_associationID = null;

            try
            {
                if (!String.IsNullOrWhiteSpace(associationID))
                {
                    ba_associationID = System.Text.ASCIIEncoding.ASCII.GetBytes(associationID);
                }

                // The byte overload catches and logs its own failures, so this catch block only
                // sees exceptions raised by the encoding step.
                return EnumerateAssociatedCardContentEntriesHaltIfMatchFound(
                        wrapper,
                        tokenDetails,
                        session,
                        ba_associationID,
                        content,
                        out outContentEntries);

            } catch (Exception e)
            {

                // The out parameter must be assigned on this path; if the encoding threw, the byte
                // overload never ran and never assigned it.
                outContentEntries = null;
                string message;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = (e as PKCS11Exception).returnCode;
                    message = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    message = "Exception Occurred - " + e.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(message);
            }

            return returnCode;
        }

        //-----------------------------------------------------------------------------
        //  @Content
        //-----------------------------------------------------------------------------
        public PKCS11ReturnCode EnumerateAssociatedCardContentEntriesHaltIfMatchFound(
                PKCS11Wrapper wrapper,
                P11TokenDetails tokenDetails,
                uint session,
                byte[] associationID,
                P11CONTENTSRCH content,
                out List<IP11CardContentEntry> outContentEntries)
        {
            // Lists the card's entries of the given content type and fails with
            // CKR_ARGUMENTS_BAD_ID if any entry has exactly the given association ID. The listing
            // is not narrowed by ID: all entries are fetched, and each ID is compared here. On
            // success the full list is returned so the caller can see what already exists.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            List<IP11CardContentEntry> contentEntries = null;
            outContentEntries = null;

            try
            {
                outContentEntries = null;

                // This method has no initialization check of its own.
                // GetAllAssociatedCardContentEntries provides it, and also validates the wrapper,
                // session and tokenDetails.
                if (_processor == null)
                {
                    throw new PKCS11Exception(
                            "P11 Card Content Processor is invalid. Was the environment correctly initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }

                // --- Get All associated Card contents related to this ID...
                returnCode = GetAllAssociatedCardContentEntries(wrapper, tokenDetails, session,
                        content, out contentEntries);

                // Not-found and empty-card mean there are no entries, which is the wanted outcome
                // for a duplicate check, so both are accepted; any other failure stops here.
                // GetAllAssociatedCardContentEntries has already thrown and logged not-found, so
                // an error appears in the log even though this method goes on to succeed.
                if ((returnCode != PKCS11ReturnCode.CKR_OK) &&
                        (returnCode != PKCS11ReturnCode.CKR_OBJECT_HANDLE_INVALID) &&
                        (returnCode != PKCS11ReturnCode.CKR_ARGUMENTS_BAD_DATA))
                {
                    throw new PKCS11Exception("failed to enumerate smart card content",
                            returnCode);
                }

                // Reset so that an accepted not-found or empty-card code is reported as CKR_OK. In
                // those cases contentEntries is null and the loop is skipped.
                returnCode = PKCS11ReturnCode.CKR_OK;
                if (contentEntries != null)
                {
                    foreach (IP11CardContentEntry entry in contentEntries)
                    {
                        if (entry == null) { continue; }
                        // SequenceEqual needs the same length and the same bytes in the same
                        // order; for example, 41 42 does not match 41 42 43, so a prefix never
                        // counts as a duplicate. An entry whose associationID is null makes
                        // SequenceEqual throw, which ends as CKR_GENERAL_ERROR.
                        if (associationID != null && entry.associationID.SequenceEqual(associationID))
                        {
                            // The processor formats the ID for the message; it is known to be
                            // non-null here because it was checked at the top of the try.
                            throw new PKCS11Exception(
                                    "A Card Content Entry with the association ID of '" +
                                    _processor?.AssociationIDString(associationID) +
                                    "' already exists on the smart card",
                                    PKCS11ReturnCode.CKR_ARGUMENTS_BAD_ID);
                        }
                    }
                }

                outContentEntries = contentEntries;

            } catch (Exception e)
            {
                outContentEntries = null;
                string message;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = (e as PKCS11Exception).returnCode;
                    message = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    message = "Exception Occurred - " + e.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(message);
            }

            return returnCode;
        }

        //-----------------------------------------------------------------------------
        // @Cucumber
        //-----------------------------------------------------------------------------
        public PKCS11ReturnCode CreateAssociatedKeyPairAndCSR(
                PKCS11Wrapper wrapper,
                P11TokenDetails tokenDetails,
                ref uint session,
                string associationID,
                P11ContentEntryKeyDetails keyPairDetails,
                string X500CertString,
                P11CSRDetails CSRDetails,
                out string outCSR)
        {
            // Rejects a null, empty or whitespace-only ID with CKR_ARGUMENTS_BAD, then encodes it
            // as ASCII and forwards. outCSR starts empty, but it is null after every failure,
            // whether this method or the byte overload cleared it.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            outCSR = string.Empty;

            try
            {
                // This check runs before the initialization check, so a blank ID gets
                // CKR_ARGUMENTS_BAD even from an uninitialized handler.
                if (String.IsNullOrWhiteSpace(associationID))
                {
                    throw new PKCS11Exception("The Association ID is invalid",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                return CreateAssociatedKeyPairAndCSR(wrapper, tokenDetails, ref session,
                            ASCIIEncoding.ASCII.GetBytes(associationID), keyPairDetails,
                            X500CertString, CSRDetails,
                            out outCSR);

            } catch (Exception e)
            {
                String message = null;
                outCSR = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = (e as PKCS11Exception).returnCode;
                    message = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    message = "Exception Occurred - " + e.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(message);
            }

            return returnCode;
        }

        //-----------------------------------------------------------------------------
        // @Cucumber
        //-----------------------------------------------------------------------------
        public PKCS11ReturnCode CreateAssociatedKeyPairAndCSR(
                PKCS11Wrapper wrapper,
                P11TokenDetails tokenDetails,
                ref uint session,
                byte[] associationID,
                P11ContentEntryKeyDetails keyPairDetails,
                string X500CertString,
                P11CSRDetails CSRDetails,
                out string outCSR)
        {
            // Creates a key pair for a new association ID and returns a certificate signing
            // request for it. The order is required: the duplicate check runs first so that no
            // keys are generated for an ID already on the card. The processor then creates the
            // keys and returns the private key handle and the DER public key. PKCS11CreateCSR
            // builds the request on the same session from those two values.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            List<IP11CardContentEntry> contentEntries = null;
            uint hPublicKey = 0;
            uint hPrivateKey = 0;
            byte[] asn1PublicKey = null;
            String CSR = String.Empty;
            outCSR = null;

            try
            {
                if (!_isInitialized)
                {
                    throw new PKCS11Exception(
                            "Card Content Handler Core environment not initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }

                if (wrapper == null)
                {
                    throw new PKCS11Exception("wrapper arguments is null",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                }

                if (session == 0)
                {
                    throw new PKCS11Exception("session is invalid",
                            PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                }

                if (tokenDetails == null)
                {
                    throw new PKCS11Exception("tokenDetails argument is invalid",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (_processor == null)
                {
                    throw new PKCS11Exception(
                            "P11 Card Content Processor is invalid. Was the environment correctly initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }

                // The duplicate check lists entries with FILTER_CONTENT as the content type and
                // compares each one against associationID.
                returnCode = EnumerateAssociatedCardContentEntriesHaltIfMatchFound(wrapper,
                        tokenDetails,
                        session, associationID, P11CONTENTSRCH.FILTER_CONTENT,
                        out contentEntries);
                // Every failure of the duplicate check, including an existing entry with this ID
                // (CKR_ARGUMENTS_BAD_ID), is reported here as CKR_ARGUMENTS_BAD. The more specific
                // code appears only in the log written by the check itself.
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("tokenDetails argument s invalid",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                // contentEntries is passed in so the processor can see what is already on the
                // card. asn1PublicKey comes back from the processor and is the DER public key the
                // CSR carries.
                returnCode = _processor.OnProcessCreateAssociatedKeyPair(wrapper,
                        tokenDetails, session,
                        associationID, keyPairDetails, contentEntries,
                        out hPublicKey, out hPrivateKey, out asn1PublicKey);
                // The failure message shows the ID as hex bytes separated by colons, so an ID with
                // non-printable bytes stays readable in the log.
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception(
                            "onProcessCreateAssociatedKeyPair failed to process the request to create the Key Pair for the Content Entry with the Associated ID of '" +
                            HSUtils.ConversionUtilities.ByteArrayToHexString(associationID, ":") + "'",
                            returnCode);
                }

                // asn1PublicKey becomes the public key of the request, and hPrivateKey is the
                // on-card key handle passed for it. X500CertString and CSRDetails are passed
                // through unchanged.
                returnCode = PKCS11Utilities.PKCS11CreateCSR(wrapper, session,
                        asn1PublicKey,
                        hPrivateKey,
                        X500CertString,
                        CSRDetails,
                        out CSR);

                if (returnCode != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception(
                            "PKCS11CreateCSR failed.",
                            returnCode);
                }

                // outCSR is filled only once both key creation and CSR creation have returned
                // CKR_OK.
                outCSR = CSR;

            } catch (Exception e)
            {
                string message;
                outCSR = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = (e as PKCS11Exception).returnCode;
                    message = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    message = "Exception Occurred - " + e.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(message);
            }

            return returnCode;
        }

        //-----------------------------------------------------------------------------
        // @Cucumber
        //-----------------------------------------------------------------------------
        public PKCS11ReturnCode ImportCertificateAndAssociateWithContentEntry(
                PKCS11Wrapper wrapper,
                P11TokenDetails tokenDetails,
                uint session,
                string associationID,
                byte[] ASN1CertData)
        {
            // Rejects a blank association ID with CKR_ARGUMENTS_BAD, encodes the ID as ASCII and
            // forwards to the byte-array overload, which logs its own failures.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            try
            {
                if (String.IsNullOrWhiteSpace(associationID))
                {
                    throw new PKCS11Exception("The Association ID is invalid",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                return ImportCertificateAndAssociateWithContentEntry(wrapper,
                        tokenDetails, session, ASCIIEncoding.ASCII.GetBytes(associationID), ASN1CertData);
            } catch (Exception e)
            {
                string message;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = (e as PKCS11Exception).returnCode;
                    message = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    message = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(message);
            }

            return returnCode;

        }

        //-----------------------------------------------------------------------------
        // @Cucumber
        //-----------------------------------------------------------------------------
        public PKCS11ReturnCode ImportCertificateAndAssociateWithContentEntry(
                PKCS11Wrapper wrapper,
                P11TokenDetails tokenDetails,
                uint session,
                byte[] associationID,
                byte[] ASN1CertData)
        {
            // Stores a DER certificate on the card beside an existing entry. The steps run in
            // order: find the entry for the exact ID, get the association reference from the
            // processor, let the processor adjust the ID, build a certificate template from the
            // data and the reference, create the object with C_CreateObject, and report
            // completion. Each step uses the previous step's output, and any non-OK code stops the
            // chain with that code.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            IP11CardContentEntry searchContentEntry = null;
            CK_ATTRIBUTE?[] certAttributes = null;
            uint newObjectHandle = 0;
            byte[] associationReferenceBuffer = null;
            String errMsg;

            try
            {
                if (!_isInitialized)
                {
                    throw new PKCS11Exception(
                            "Card Content Handler Core environment not initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }

                if (wrapper == null)
                {
                    throw new PKCS11Exception("wrapper arguments is null",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                }

                if (session == 0)
                {
                    throw new PKCS11Exception("session is invalid",
                            PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                }

                if (tokenDetails == null)
                {
                    throw new PKCS11Exception("tokenDetails argument s invalid",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (_processor == null)
                {
                    throw new PKCS11Exception(
                            "P11 Card Content Processor is invalid. Was the environment correctly initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }

                // --- Verify Key Pair exists
                returnCode = GetFirstAssociatedCardContentEntryByAssociationID(wrapper,
                        tokenDetails,
                        session,
                        associationID,
                        false,
                        P11CONTENTSRCH.UNKNOWN,
                        out searchContentEntry);

                // Only "not found" and "empty card" are turned into descriptive errors here. Other
                // non-OK codes stop the import with their own code.
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                {
                    // The lookup above asks for an exact match, because partial is false. It
                    // passes P11CONTENTSRCH.UNKNOWN as the content type, which the lookup masks
                    // with GET_CONTENT_MASK.
                    if (returnCode == PKCS11ReturnCode.CKR_OBJECT_HANDLE_INVALID)
                    {
                        errMsg = "getFirstAssociatedCardContentEntryByAssociationID failed to find Key Container "
                                + _processor.AssociationIDString(associationID);
                        throw new PKCS11Exception(errMsg, returnCode);
                    }
                    else if (returnCode == PKCS11ReturnCode.CKR_ARGUMENTS_BAD_DATA)
                    {
                        errMsg = "getFirstAssociatedCardContentEntryByAssociationID failed because smart card is empty";
                        throw new PKCS11Exception(errMsg, returnCode);
                    }
                    throw new PKCS11Exception("getFirstAssociatedCardContentEntryByAssociationID failed", returnCode);
                }

                // The processor derives the reference buffer from the found entry. That buffer
                // links the new certificate to the entry and is passed to both OnBeforeImport and
                // the template builder.
                returnCode = _processor.GetAssociationReference(wrapper,
                        tokenDetails,
                        session,
                        associationID,
                        searchContentEntry,
                        out associationReferenceBuffer);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception(
                            "getAssociationReference failed",
                            returnCode);
                }

                // associationID is passed by ref, so the processor may replace it.
                // OnImportCompleted receives the replaced value, not the caller's.
                returnCode = _processor.OnBeforeImport(wrapper,
                        tokenDetails,
                        session,
                        searchContentEntry,
                        associationReferenceBuffer,
                        ref associationID);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("onBeforeImport failed", returnCode);
                }

                // From here on this method owns certAttributes, and the finally block releases it
                // whether or not the later steps succeed.
                returnCode = _processor.OnCreatePopulatedX509CertificateTemplate(
                        ASN1CertData,
                        associationReferenceBuffer,
                        out certAttributes);

                if (returnCode != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception(
                            "createX509CertificateTemplate failed to create X509 template",
                            returnCode);
                }

                // C_CreateObject receives the whole attribute array, with its length as the count.
                // This is the step that writes the certificate object to the token.
                returnCode = wrapper.C_CreateObject(session, certAttributes,
                        (uint) certAttributes.Length, ref newObjectHandle);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("C_CreateObject failed", returnCode);
                }

                // certAttributes is passed by ref, so the processor may swap the array. The
                // finally block then releases whichever array the variable holds afterwards.
                returnCode = _processor.OnImportCompleted(wrapper,
                        tokenDetails, session, associationID,
                        ASN1CertData, ref certAttributes);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("onImportCompleted failed", returnCode);
                }

            } catch (Exception e)
            {
                string message;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = (e as PKCS11Exception).returnCode;
                    message = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    message = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(message);

            } finally
            {
                // Runs on every path, so a template built before a later failure is still
                // released. It is also reached with certAttributes still null when an earlier step
                // failed.
                PKCS11CKAUtils.destroyAttributes(ref certAttributes);
            }

            return returnCode;
        }

        //-----------------------------------------------------------------------------
        // @Cucumber, @Live
        //-----------------------------------------------------------------------------
        public virtual PKCS11ReturnCode ImportCertificateAndAssociateWithContentEntry(
                PKCS11Wrapper wrapper,
                P11TokenDetails tokenDetails,
                uint session,
                string associationID,
                string base64Data)
        {
            // This overload is virtual, so a subclass can change how text certificates are
            // imported. The base version rejects a blank ID and forwards the ASCII bytes of the
            // ID.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            try
            {
                if (String.IsNullOrWhiteSpace(associationID))
                {
                    throw new PKCS11Exception("The Association ID is invalid",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                return ImportCertificateAndAssociateWithContentEntry(wrapper,
                        tokenDetails, session, ASCIIEncoding.ASCII.GetBytes(associationID), base64Data);
            } catch (Exception e)
            {
                string message;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = (e as PKCS11Exception).returnCode;
                    message = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    message = "Exception Occurred - " + e.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(message);
            }

            return returnCode;
        }

        //-----------------------------------------------------------------------------
        // @Cucumber, @Live
        //-----------------------------------------------------------------------------
        public virtual PKCS11ReturnCode ImportCertificateAndAssociateWithContentEntry(
                PKCS11Wrapper wrapper,
                P11TokenDetails tokenDetails,
                uint session,
                byte[] associationID,
                string base64Data)
        {
            // Turns PEM or bare Base64 certificate text into DER bytes and passes them to the
            // byte-array import. tokenDetails is not checked here; the byte-array overload rejects
            // null with CKR_ARGUMENTS_BAD.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            byte[] certificateData = null;

            try
            {
                if (!_isInitialized)
                {
                    throw new PKCS11Exception(
                            "Card Content Handler Core environment not initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }

                if (wrapper == null)
                {
                    throw new PKCS11Exception("wrapper arguments is null",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                }

                if (session == 0)
                {
                    throw new PKCS11Exception("session is invalid",
                            PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                }
                // This overload never calls the processor directly, and the byte-array import
                // repeats all of these checks before doing any work.
                if (_processor == null)
                {
                    throw new PKCS11Exception(
                            "P11 Card Content Processor is invalid. Was the environment correctly initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }

                // --- Convert Base64 input into a byte array...
                base64Data = base64Data.Replace("\n", "").Replace("\r", "").Replace(_CertEndHeader, "")
                        .Replace(_CertBeginHeader, "");
                // By this point CR, LF and both certificate markers have been removed. For
                // example, a PEM block made of a begin line, several 64-character lines and an end
                // line becomes one continuous Base64 string. A null base64Data fails at Replace
                // with NullReferenceException and yields CKR_GENERAL_ERROR.
                certificateData = HSUtils.ConversionUtilities.Base64StringToBytes(base64Data);
                if (certificateData == null)
                {
                    throw new PKCS11Exception("Failed to convert Base64 string to byte array",
                            PKCS11ReturnCode.CKR_GENERAL_ERROR);
                }

                // The code from the byte-array import is returned as is; that method has already
                // logged any failure.
                returnCode = ImportCertificateAndAssociateWithContentEntry(wrapper, tokenDetails,
                        session, associationID,
                        certificateData);

            } catch (Exception e)
            {
                string message;
                if (e.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = (e as PKCS11Exception).returnCode;
                    message = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    message = "Exception Occurred - " + e.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(message);
            }
            return returnCode;
        }

        //-----------------------------------------------------------------------------
        // @Cucumber, @Live
        //-----------------------------------------------------------------------------
        public PKCS11ReturnCode DeleteAllAssociatedCardContentEntries(
                PKCS11Wrapper wrapper,
                P11TokenDetails tokenDetails,
                uint hSession)
        {
            // Removes all association-grouped content through the processor, but only on a
            // read-write session that is logged in as user or security officer. Here the processor
            // check comes before the wrapper check. tokenDetails is not checked at all and goes
            // straight to the processor.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;

            try
            {
                if (!_isInitialized)
                {
                    throw new PKCS11Exception(
                            "Card Content Handler Core environment not initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }

                if (_processor == null)
                {
                    throw new PKCS11Exception(
                            "P11 Card Content Processor is invalid. Was the environment correctly initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }

                if (wrapper == null)
                {
                    throw new PKCS11Exception("wrapper arguments is null",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                }

                // Handle 0 is rejected before C_GetSessionInfo, so the token is never asked about
                // it.
                if (hSession == 0)
                {
                    throw new PKCS11Exception("session is invalid",
                            PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                }

                CK_SESSION_INFO sessionInfo = default(CK_SESSION_INFO);
                // The session state comes from the token on every call instead of being tracked by
                // this class, so a login made elsewhere on the same session is seen.
                returnCode = wrapper.C_GetSessionInfo(hSession, ref sessionInfo);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("C_GetSessionInfo failed", returnCode);
                }

                // CKS_RW_USER_FUNCTIONS and CKS_RW_SO_FUNCTIONS are the two logged-in read-write
                // states in PKCS #11. A public session or a read-only session, even one logged in
                // as user, fails with CKR_USER_NOT_LOGGED_IN.
                if (!((sessionInfo.state == CK_STATE.CKS_RW_SO_FUNCTIONS)
                        || (sessionInfo.state == CK_STATE.CKS_RW_USER_FUNCTIONS)))
                {
                    throw new PKCS11Exception("Session is not logged in as required",
                            PKCS11ReturnCode.CKR_USER_NOT_LOGGED_IN);
                }

                // The processor's code is returned directly; this method neither throws nor logs a
                // non-OK value.
                returnCode = _processor.OnDeleteAllAssociatedCardContentEntries(wrapper,
                        tokenDetails, hSession);
            } catch (Exception e)
            {
                string message;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = (e as PKCS11Exception).returnCode;
                    message = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    message = "Exception Occurred - " + e.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(message);
            }

            return returnCode;
        }

        //-----------------------------------------------------------------------------
        public PKCS11ReturnCode DeleteAssociatedCardContentByAssociationID(
                PKCS11Wrapper wrapper,
                P11TokenDetails tokenDetails,
                uint hSession,
                byte[] associationID,
                bool partial)
        {
            // Removes the entries for one association ID after the same read-write login check as
            // DeleteAllAssociatedCardContentEntries. associationID and partial reach the processor
            // unchecked, so a null or empty ID is handled however the processor handles it.
            // partial is not turned into P11CONTENTSRCH flags here.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;

            try
            {


                if (!_isInitialized)
                {
                    throw new PKCS11Exception(
                            "Card Content Handler Core environment not initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }

                if (_processor == null)
                {
                    throw new PKCS11Exception(
                            "P11 Card Content Processor is invalid. Was the environment correctly initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }


                if (wrapper == null)
                {
                    throw new PKCS11Exception("wrapper arguments is null",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                }

                if (hSession == 0)
                {
                    throw new PKCS11Exception("session is invalid",
                            PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                }

                CK_SESSION_INFO sessionInfo = default(CK_SESSION_INFO);
                returnCode = wrapper.C_GetSessionInfo(hSession, ref sessionInfo);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("C_GetSessionInfo failed", returnCode);
                }

                if (!((sessionInfo.state == CK_STATE.CKS_RW_SO_FUNCTIONS)
                        || (sessionInfo.state == CK_STATE.CKS_RW_USER_FUNCTIONS)))
                {
                    throw new PKCS11Exception("Session is not logged in as required",
                            PKCS11ReturnCode.CKR_USER_NOT_LOGGED_IN);
                }

                // As with deleting everything, the processor's result is returned without being
                // logged here.
                returnCode = _processor.OnDeleteAssociatedCardContentByAssociationID(wrapper,
                        tokenDetails,
                        hSession, associationID, partial);
            } catch (Exception e)
            {
                string message;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = (e as PKCS11Exception).returnCode;
                    message = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    message = "Exception Occurred - " + e.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(message);
            }

            return returnCode;
        }

        //-----------------------------------------------------------------------------
        protected PKCS11ReturnCode SearchForAssociatedCardContentEntries(
                PKCS11Wrapper wrapper,
                P11TokenDetails tokenDetails,
                uint hSession,
                byte[] associationID,
                P11CONTENTSRCH searchCriteria,
                ref List<IP11CardContentEntry> contentEntries)
        {

            // Shared search path for every lookup in this class. CKR_OBJECT_HANDLE_INVALID and
            // CKR_ARGUMENTS_BAD_DATA come back as plain codes without being logged; any other
            // failure is logged. On CKR_OK the results are merged into the caller's
            // contentEntries: the processor's list is taken as is when the caller's is null and
            // appended when one already exists.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            List<IP11CardContentEntry> outContentEntries = null;

            try
            {

                if (!_isInitialized)
                {
                    throw new PKCS11Exception(
                            "Card Content Handler Core environment not initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }

                if (_processor == null)
                {
                    throw new PKCS11Exception(
                            "P11 Card Content Processor is invalid. Was the environment correctly initialized",
                            PKCS11ReturnCode.CKR_INITIALIZATION_FAILED);
                }

                // tokenDetails is not checked here; every public caller in this class checks it
                // before calling.
                if (wrapper == null)
                {
                    throw new PKCS11Exception("wrapper arguments is null",
                            PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                }

                if (hSession == 0)
                {
                    throw new PKCS11Exception("session is invalid",
                            PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                }

                // The processor fills a fresh local list, so the caller's list is untouched until
                // the result is known.
                returnCode = _processor.OnSearchForAssociatedCardContentEntries(wrapper,
                            tokenDetails,
                            hSession,
                            associationID,
                            searchCriteria,
                            ref outContentEntries);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                {
                    // --- If was looking for last object found that is not an error...
                    // --- or
                    // --- If the search determined that the card has not card content entries
                    if ((returnCode == PKCS11ReturnCode.CKR_OBJECT_HANDLE_INVALID) ||
                            (returnCode == PKCS11ReturnCode.CKR_ARGUMENTS_BAD_DATA))
                    {
                    }
                    else
                    {
                        // Any other code is an error. The two accepted codes leave contentEntries
                        // exactly as the caller passed it; for example, a list of two entries
                        // still holds two.
                        throw new PKCS11Exception("onSearchForAssociatedCardContentEntries failed",
                                returnCode);
                    }
                }
                else
                {
                    if (contentEntries == null)
                    {
                        contentEntries = outContentEntries;
                    }
                    else
                    {
                        // Appending lets a caller gather several searches into one list; for
                        // example, two entries passed in plus three found gives five. If the
                        // processor returns CKR_OK with a null list, AddRange throws and the catch
                        // block sets the caller's list to null.
                        contentEntries.AddRange(outContentEntries);
                    }
                }

            } catch (Exception e)
            {
                // Setting the ref argument to null drops the caller's reference to its list,
                // including any entries gathered by earlier searches.
                contentEntries = null;
                String message;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = (e as PKCS11Exception).returnCode;
                    message = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    message = "Exception Occurred - " + e.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(message);
            }

            return returnCode;
        }

        //-----------------------------------------------------------------------------
        //  Protected Methods
        //-----------------------------------------------------------------------------
        //-----------------------------------------------------------------------------
        //  Override when Processors need to perform special action during the 
        //  initialize routine
        //-----------------------------------------------------------------------------
        protected virtual PKCS11ReturnCode OnInitialize()
        {
            // Called from Initialize under _guard, after _processor has been set. Returning
            // anything but CKR_OK makes Initialize fail with that code and leaves the handler
            // uninitialized, so the next Initialize call runs this hook again.
            return PKCS11ReturnCode.CKR_OK;
        }
    }
}
