/*
 * Static helpers that connect PC/SC reader detection, a smart card registry and a PKCS#11 wrapper.
 * With them callers can find a card, open and close Cryptoki sessions, list or delete token
 * objects, generate RSA key pairs and build signed certificate requests. Card discovery turns
 * reader names and ATRs into a SmartCardConfigContainer through the registry, takes the wrapper
 * from it, calls C_Initialize and matches a PKCS#11 slot by its trimmed description, ending in a
 * P11SupportedCard. ExecuteP11Action and FinalizeP11ActionRequestResponse work as a pair around a
 * caller action: the first runs INITIALIZE, CREATE_SESSION and LOG_IN in that order, and the
 * second undoes them in reverse. The CSR path chains public-key info, subject-name encoding,
 * request encoding, token signing and signed-content encoding through CryptoAPI, and frees its
 * unmanaged buffers in finally blocks. Most methods catch their own exceptions, log them and
 * return a status code instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NLog;

using SmartCardInfo;
using HSPKCS11Wrapper;
using SmartCardAccessProviders;
using HSCryptoAPI;
using System.Linq;
using HSUtils;
using HSWinSCard;
using HSWinSCardUtils;

namespace HSPKCS11Utils
{    
    /// <summary>
    /// Has only static members and no per-instance state. The shared static items are the logger,
    /// the PEM marker strings and MAX_OBJECT_COUNT, so a change to any of them affects every caller
    /// in the process.
    /// </summary>
    public class PKCS11Utilities
    {
        /// <summary>
        /// Class logger used by some methods, which call it without a null check. Most catch blocks
        /// fetch the class logger again through LogManager.GetCurrentClassLogger() with a
        /// null-conditional call.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();


        /// <summary>
        /// PEM boundary lines for a certificate request. The string overload of PKCS11CreateCSR
        /// wraps the Base64 body in them when CSRFormat is FORMATTED, and writes each one followed
        /// by a single newline.
        /// </summary>
        protected static string _CSRBeginHeader = "-----BEGIN CERTIFICATE REQUEST-----";
        protected static string _CSREndHeader   = "-----END CERTIFICATE REQUEST-----";

        /// <summary>
        /// PEM boundary lines for a certificate, in the same style as the request markers above.
        /// </summary>
        protected static string _CertEndHeader = "-----END CERTIFICATE-----";
        protected static string _CertBeginHeader = "-----BEGIN CERTIFICATE-----";

        /// <summary>
        /// Maps a wrapper status onto the shared CommonReturnCode set. Only eight wrapper codes
        /// have a counterpart. Every other value, for example SESSION_HANDLE_INVALID, becomes
        /// PKCS11_FUNCTION_FAILED, so callers of the common code cannot tell those apart.
        /// </summary>
        public static CommonReturnCode PKCS11ReturnCodeToCommonReturnCode(PKCS11ReturnCode ckRes)
        {
            CommonReturnCode resCode = CommonReturnCode.OK;

            switch(ckRes)
            {
                case PKCS11ReturnCode.OK:
                    {
                        resCode = CommonReturnCode.OK;
                        break;
                    }
                case PKCS11ReturnCode.ARGUMENTS_BAD:
                    {
                        resCode = CommonReturnCode.ARGUMENTS_BAD;
                        break;
                    }
                case PKCS11ReturnCode.PIN_INCORRECT:
                    {
                        resCode = CommonReturnCode.PKCS11_PIN_INCORRECT;
                        break;
                    }
                case PKCS11ReturnCode.PIN_LOCKED:
                    {
                        resCode = CommonReturnCode.PKCS11_PIN_LOCKED;
                        break;
                    }
                case PKCS11ReturnCode.KEY_NOT_EXIST:
                    {
                        resCode = CommonReturnCode.PKCS11_KEY_NOT_EXIST;
                        break;
                    }
                // RSA_PKCS_PARAMS_INVALID reaches callers as PKCS11_RN_HASH_NOT_RECOGNISED, not as
                // a general argument error.
                case PKCS11ReturnCode.RSA_PKCS_PARAMS_INVALID:
                    {
                        resCode = CommonReturnCode.PKCS11_RN_HASH_NOT_RECOGNISED;
                        break;
                    }
                case PKCS11ReturnCode.DEVICE_MEMORY:
                    {
                        resCode = CommonReturnCode.PKCS11_DEVICE_MEMORY;
                        break;
                    }
                case PKCS11ReturnCode.OBJECT_NOT_FOUND:
                    {
                        resCode = CommonReturnCode.PKCS11_OBJECT_NOT_FOUND;
                        break;
                    }
                // Any code not listed above lands here, including wrapper codes such as CANCEL or
                // KEY_SIZE_RANGE that other methods in this class return.
                default:
                    {
                        resCode = CommonReturnCode.PKCS11_FUNCTION_FAILED;
                        break;
                    }
            }

             return (resCode);
        }

        /// <summary>
        /// Takes the PKCS#11 wrapper from the Tag of the active processor entry. For a
        /// PKCS11_WRAPPER entry the Tag is cast directly to PKCS11Wrapper. For a CSP_PROCESSOR
        /// entry the Tag is read as an IP11CardContentProcessor and its PKCS11WrapperInstance is
        /// returned. outWrapper is null whenever the result is not OK.
        /// </summary>
        public static CommonReturnCode GetP11WrapperFromSmartCardConfigContainer(SmartCardConfigContainer scCardConfig, out PKCS11Wrapper outWrapper)
        {
            CommonReturnCode retCode = CommonReturnCode.OK;
            PKCS11Wrapper foundWrapper = null;            
            outWrapper = null;

            try
            {
                if(scCardConfig == null)
                    throw new CommonException("Smart Card Config Container argument is invalid", CommonReturnCode.ARGUMENTS_BAD);

                // smartCardInfo is not read in this method but must be present. A container
                // missing either member is rejected as ARGUMENTS_BAD before its Tag is looked at.
                if (scCardConfig.activeSmartCardProcessor == null || scCardConfig.smartCardInfo == null)
                    throw new CommonException("The Smart Card Config Container object is not correctly initialized", CommonReturnCode.ARGUMENTS_BAD);

                // Only the two provider types that can yield a wrapper pass this check. Any other
                // type, such as CL_PKCS11_SCARD, is rejected as ARGUMENTS_BAD.
                if(((scCardConfig.activeSmartCardProcessor.ProviderType != SCardInterfaceProviderType.PKCS11_WRAPPER) &&
                    (scCardConfig.activeSmartCardProcessor.ProviderType != SCardInterfaceProviderType.CSP_PROCESSOR)))
                    throw new CommonException("Smart Card Processor Provider Type is invalid", CommonReturnCode.ARGUMENTS_BAD);

                // A null Tag is reported as NO_DATA_AVAIL, which is distinct from the
                // ARGUMENTS_BAD used by the checks above.
                if (scCardConfig.activeSmartCardProcessor.Tag == null)
                    throw new CommonException("No supporting cached object that purports to contain the Smart Card Processor exists", CommonReturnCode.NO_DATA_AVAIL);

                if (scCardConfig.activeSmartCardProcessor.ProviderType == SCardInterfaceProviderType.PKCS11_WRAPPER)
                {
                    // A Tag of any other type makes this cast throw InvalidCastException, which
                    // the catch turns into EXCEPTION_OCCURRED.
                    foundWrapper = (PKCS11Wrapper)scCardConfig.activeSmartCardProcessor.Tag;
                }
                else if (scCardConfig.activeSmartCardProcessor.ProviderType == SCardInterfaceProviderType.CSP_PROCESSOR)
                {
                    // If the Tag does not implement IP11CardContentProcessor, the as-cast yields
                    // null and the property read throws NullReferenceException, ending as
                    // EXCEPTION_OCCURRED. A processor that exists but holds no wrapper reaches the
                    // NOT_FOUND check below instead.
                    foundWrapper = (scCardConfig.activeSmartCardProcessor.Tag as IP11CardContentProcessor).PKCS11WrapperInstance;
                }

                if (foundWrapper == null)
                    throw new CommonException("No PKCS#11 wrapper could be located", CommonReturnCode.NOT_FOUND);
                
                // outWrapper is written only after every check has passed, so no partially
                // validated wrapper is handed out.
                outWrapper = foundWrapper;
            }
            catch (Exception e)
            {
                string  errMsg = null;
                outWrapper = null;

                // This compares the exact type, so only a CommonException itself keeps its code. A
                // subclass of it is reported like any other exception.
                if (e.GetType() == typeof(CommonException))
                {
                    retCode = (e as CommonException).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    if (retCode == CommonReturnCode.OK)
                        retCode = CommonReturnCode.EXCEPTION_OCCURRED;

                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                _logger?.Error(errMsg);
            }

            return (retCode);
        }

        /// <summary>
        /// Assembles a P11SupportedCard for one slot. The card, its slot details and its token
        /// details all refer to the same wrapper and config container, and the token details keep a
        /// back-reference to their slot. For a CSP_PROCESSOR entry with a Tag, a content processor
        /// is created from the plugin and both the card and the token details are tagged
        /// CSP_PROCESSOR.
        /// </summary>
        public static CommonReturnCode BuildP11SupportedCard(uint slotID, PKCS11Wrapper wrapper, CK_SLOT_INFO slotInfo, CK_TOKEN_INFO tokenInfo, SmartCardConfigContainer scConfigCont, out P11SupportedCard outSupportedCard)
        {
            CommonReturnCode    retCode                  = CommonReturnCode.OK;
            P11SupportedCard    foundSupportedCard       = null;
            P11CommonContentFlags contentFlags = P11CommonContentFlags.NONE;
            outSupportedCard = null;

            try
            {
                if (wrapper == null)
                    throw new CommonException("P11 Wrapper argument is invalid", CommonReturnCode.ARGUMENTS_BAD);

                // Only the container itself is checked. A container whose activeSmartCardProcessor
                // is null fails at the provider-type read below with NullReferenceException and
                // returns EXCEPTION_OCCURRED.
                if (scConfigCont == null)
                    throw new CommonException("Smart Card Configuration Container argument is invalid", CommonReturnCode.ARGUMENTS_BAD);


                foundSupportedCard               = new P11SupportedCard();
                foundSupportedCard.smartCardConfig = scConfigCont;
                foundSupportedCard.wrapper       = wrapper;   

                // A CSP_PROCESSOR entry with a null Tag gets no content processor, and neither the
                // card nor the token is marked CSP_PROCESSOR.
                if(scConfigCont != null && scConfigCont.activeSmartCardProcessor.ProviderType == SCardInterfaceProviderType.CSP_PROCESSOR)
                {
                    if(scConfigCont != null && scConfigCont.activeSmartCardProcessor.Tag != null)
                    {
                        // The Tag must be an ISCardProcessorPlugin. The instance it returns for
                        // two null arguments must implement IP11CardContentProcessor. If either
                        // cast fails, the build returns EXCEPTION_OCCURRED and outSupportedCard is
                        // null.
                        HSSmartCardProcessor.ISCardProcessorPlugin plugin = (HSSmartCardProcessor.ISCardProcessorPlugin)scConfigCont.activeSmartCardProcessor.Tag;
                        foundSupportedCard.cardContentProcessor = (IP11CardContentProcessor)plugin.GetProcessorInstance(null, null);

                        if(scConfigCont != null && scConfigCont.activeSmartCardProcessor.ProviderType == SCardInterfaceProviderType.CSP_PROCESSOR)
                        {
                            foundSupportedCard.flags |= P11CommonContentFlags.CSP_PROCESSOR;
                            contentFlags = P11CommonContentFlags.CSP_PROCESSOR;
                        }
                    }
                }


                // These two flags are added for every card whatever its provider type, alongside
                // CSP_PROCESSOR when that was set above.
                foundSupportedCard.flags |= P11CommonContentFlags.HAS_CARD_DETAILS | P11CommonContentFlags.SUPPORTED_CARD_INFO;


                // The slot and token details are new objects on each call, so two cards built for
                // the same slot share no mutable state.
                foundSupportedCard.slotDetails              = new P11SlotDetails();
                foundSupportedCard.slotDetails.slotID       = slotID;
                foundSupportedCard.slotDetails.slotInfo     = slotInfo;


                foundSupportedCard.slotDetails.tokenDetails = new P11TokenDetails();
                foundSupportedCard.slotDetails.tokenDetails.clear();
                // The back-reference from token to slot, together with slotDetails.tokenDetails,
                // links the two objects both ways.
                foundSupportedCard.slotDetails.tokenDetails.parentSlot        = foundSupportedCard.slotDetails;
                foundSupportedCard.slotDetails.tokenDetails.cardContentProcessor = foundSupportedCard.cardContentProcessor;
                foundSupportedCard.slotDetails.tokenDetails.wrapper           = wrapper;
                foundSupportedCard.slotDetails.tokenDetails.tokenInfo         = tokenInfo;
                // The card info and DLL entry come straight from the container, so the token
                // details refer to the same registry objects the container holds.
                foundSupportedCard.slotDetails.tokenDetails.cardInfo          = scConfigCont.smartCardInfo;
                foundSupportedCard.slotDetails.tokenDetails.dllEntry          = scConfigCont.activeSmartCardProcessor;
                foundSupportedCard.slotDetails.tokenDetails.flags = P11CommonContentFlags.CARD_INFO | P11CommonContentFlags.TOKEN_INFO | P11CommonContentFlags.SC_PROCESSOR_INFO | P11CommonContentFlags.HAS_CARD_DETAILS;


                // contentFlags is non-NONE only when a processor was created. For a PKCS11_WRAPPER
                // card the token flags therefore stay at the four set above.
                if (foundSupportedCard.slotDetails.tokenDetails.cardContentProcessor != null)
                    foundSupportedCard.slotDetails.tokenDetails.flags |= contentFlags;

                foundSupportedCard.slotDetails.flags = P11CommonContentFlags.HAS_SLOT_INFO | P11CommonContentFlags.HAS_SLOT_DETAILS | P11CommonContentFlags.HAS_TOKEN_DETAILS;

                // The result is published only after every field is set, and the catch resets it
                // to null.
                outSupportedCard = foundSupportedCard;
            }
            catch (Exception e)
            {
                string errMsg = null;
                outSupportedCard = null;

                if (e.GetType() == typeof(CommonException))
                {
                    retCode = (e as CommonException).returnCode;
                    errMsg = "Common Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = CommonReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return (retCode);
        }

        /// <summary>
        /// Runs a caller action inside whatever PKCS#11 setup options.flags asks for. The requested
        /// steps run in the order INITIALIZE, CREATE_SESSION, LOG_IN. Each completed step is
        /// cleared from options.flags, added to options.flagsProcessed and remembered for rollback.
        /// On any failure the finally block undoes only the steps this call performed. On success,
        /// only the LOG_OUT, DESTROY_SESSION and FINALIZE bits still set in options.flags are acted
        /// on.
        /// </summary>
        public static PKCS11ReturnCode ExecuteP11Action(P11ActionRequestResponse options, Object arguments, P11SessionActionDelegate action)
        {
            // Receives the handle from C_OpenSession. A session value of 0 means no session
            // throughout this class.
            uint                    retHandle = 0;
            PKCS11ReturnCode        ckRes     = PKCS11ReturnCode.OK;
            bool                    didError  = false;
            // Collects the inverse of each step taken here, so a failure rolls back this call's
            // setup and nothing earlier. A login is recorded under LOG_OUT.
            P11ActionFlags          tearDownFlags = P11ActionFlags.NONE;

            try
            {
                //Check Arguments

                if(options == null)
                    throw new PKCS11Exception("P11 Action Request/Response object is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);

                // supportedCard and its wrapper are needed by every step, including the teardown
                // in finally, which skips its work when either is missing.
                if (options.supportedCard == null)
                    throw new PKCS11Exception("P11 Action Request/Response object does not contain a valid Supported Card instance.", PKCS11ReturnCode.ARGUMENTS_BAD);


                if (options.supportedCard.wrapper == null)
                    throw new PKCS11Exception("P11 Action Supported card object has no valid PKCS#11 wrapper obejct", PKCS11ReturnCode.ARGUMENTS_BAD);


                if (action == null)
                    throw new PKCS11Exception("P11 Session Action object is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);

                // flagsProcessed is reset so that after return it lists only the steps this call
                // performed.
                options.flagsProcessed = P11ActionFlags.NONE;

                //Initialize, Create Session, and on CKR_CRYPTOKI_ALREADY_INITIALIZED, destory the session, then re-initialize

                if (options.flags.HasFlag(P11ActionFlags.INITIALIZE))
                {
                    // If the library is already initialised, the caller's session and every other
                    // session on the card's slot are closed and the library finalised before it is
                    // initialised again. Any handles held elsewhere for this wrapper stop being
                    // valid. The return codes of these three calls are not checked.
                    if(options.supportedCard.wrapper.isInitialized == true)
                    {
                        if(options.session != 0)
                        {
                            options.supportedCard.wrapper.C_CloseSession(options.session);
                        }

                        // slotDetails must be set here, because its slotID selects which slot's
                        // sessions are closed.
                        options.supportedCard.wrapper.C_CloseAllSessions(options.supportedCard.slotDetails.slotID);
                        options.session = 0;

                        // C_Finalize takes a reserved argument that PKCS#11 requires to be null.
                        options.supportedCard.wrapper.C_Finalize(IntPtr.Zero);
                    }                    
                        
                    // initArgs is passed from the request unchanged, so threading and locking
                    // options are the caller's choice.
                    ckRes = options.supportedCard.wrapper.C_Initialize(options.initArgs);

                    if (ckRes != PKCS11ReturnCode.OK)
                        throw new PKCS11Exception("C_Initialize failed to initialize Cryptoki session", ckRes);


                    // Clearing the bit means a second ExecuteP11Action with the same request
                    // object does not initialise again.
                    options.flags &= ~P11ActionFlags.INITIALIZE;
                    options.flagsProcessed |= P11ActionFlags.INITIALIZE;
                    tearDownFlags |= P11ActionFlags.INITIALIZE;
                }

                // A non-zero session in the request means no new session is opened, so the caller
                // can reuse one. In that case CREATE_SESSION stays set in options.flags and is not
                // added to the rollback set.
                if(options.flags.HasFlag(P11ActionFlags.CREATE_SESSION) && (options.session == 0))
                {
                    // Opens a read/write session on the card's slot with no notification callback.
                    // PKCS#11 requires CKF_SERIAL_SESSION on every C_OpenSession.
                    ckRes = options.supportedCard.wrapper.C_OpenSession(options.supportedCard.slotDetails.slotID, CK_FLAGS.CKF_SERIAL_SESSION | CK_FLAGS.CKF_RW_SESSION, IntPtr.Zero, null, ref retHandle);

                    if (ckRes != PKCS11ReturnCode.OK)
                        throw new PKCS11Exception("C_OpenSession failed", ckRes);

                    // The new handle goes straight into the request, so the action and the
                    // teardown both see it.
                    options.session    = retHandle;
                    options.flags       &= ~P11ActionFlags.CREATE_SESSION;
                    options.flagsProcessed |= P11ActionFlags.CREATE_SESSION;
                    tearDownFlags |= P11ActionFlags.CREATE_SESSION;
                }

                //Login

                if ((options.flags.HasFlag(P11ActionFlags.LOG_IN)) && (options.session != 0))
                {           
                    // PKCSNULLPIN is sent to the token as CKU_USER. The pin length is read from
                    // options.pin, so a null pin throws NullReferenceException and, after
                    // rollback, returns EXCEPTION_OCCURRED. When no session exists this block is
                    // skipped and LOG_IN stays set.
                    ckRes = options.supportedCard.wrapper.C_Login(options.session, (options.pinType == CK_USER_TYPE.PKCSNULLPIN) ? CK_USER_TYPE.CKU_USER : options.pinType, options.pin, (uint)options.pin.Length);

                    if (ckRes != PKCS11ReturnCode.OK)
                        throw new PKCS11Exception("C_Login failed", ckRes);

                    options.flags &= ~P11ActionFlags.LOG_IN;
                    options.flagsProcessed |= P11ActionFlags.LOG_IN;
                    // FinalizeP11ActionRequestResponse accepts either LOG_IN or LOG_OUT as a
                    // logout trigger. Recording LOG_OUT here is enough for rollback.
                    tearDownFlags |= P11ActionFlags.LOG_OUT;


                    // Update PIN and PIN Type in Token Details structure

                    options.supportedCard.slotDetails.tokenDetails.pin       = options.pin;
                    // The pin and its type are copied onto the shared token details only after a
                    // successful login. FinalizeP11ActionRequestResponse blanks them again on
                    // logout.
                    options.supportedCard.slotDetails.tokenDetails.pinType   = options.pinType;

                }

                // The action receives the request, the card and the session by reference. It may
                // replace or zero options.session, and the teardown then acts on the new value.
                ckRes = action(options, options.supportedCard, ref options.session, arguments);

                // KEY_NOT_EXIST from the action is not treated as a failure. No rollback happens,
                // and that code is returned to the caller as it is.
                if ((ckRes != PKCS11ReturnCode.OK) && (ckRes != PKCS11ReturnCode.KEY_NOT_EXIST))
                    throw new PKCS11Exception("P11 Action failed", ckRes);


            }
            catch (Exception e)
            {
                string errMsg = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    ckRes = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred (1) - " + e.Message;
                }
                else
                {
                    ckRes = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred (1) - " + e.Message;
                }

                // didError selects the rollback: true passes this call's tearDownFlags, false
                // passes NONE and leaves teardown to the bits in options.flags.
                didError = true;
                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }
            finally
            {
                PKCS11ReturnCode finalizeRet = PKCS11ReturnCode.OK;

                // Finalisation runs on both paths. Its result replaces ckRes only when everything
                // before it succeeded, so an earlier error is never hidden by a teardown error.
                // Example: a successful action followed by a failed C_Logout returns C_Logout's
                // code, while a failed login keeps the login error even if the rollback also
                // fails.
                finalizeRet = FinalizeP11ActionRequestResponse(options, didError ? tearDownFlags : P11ActionFlags.NONE);
                if ((ckRes == PKCS11ReturnCode.OK) && (finalizeRet != PKCS11ReturnCode.OK))
                    ckRes = finalizeRet;
            }

            return (ckRes);
        }

        /// <summary>
        /// Undoes PKCS#11 state in the fixed order logout, close session, finalize. It is driven by
        /// tearDownFlags from ExecuteP11Action or by the LOG_OUT, DESTROY_SESSION and FINALIZE bits
        /// left in options.flags. The first failing call throws, so the later steps are skipped.
        /// For example, a failed C_Logout leaves the session open and the library initialised.
        /// </summary>
        public static PKCS11ReturnCode FinalizeP11ActionRequestResponse(P11ActionRequestResponse options, P11ActionFlags tearDownFlags)
        {
            PKCS11ReturnCode ckRes = PKCS11ReturnCode.OK;
            try
            {
                //Arguments

                if (options == null)
                    throw new PKCS11Exception("P11 Action Request/Response object is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);

                // A request without a card or wrapper has nothing to undo and returns OK.
                if (options != null && options.supportedCard?.wrapper != null)
                {
                    //Logout            

                    if (tearDownFlags.HasFlag(P11ActionFlags.LOG_IN) || tearDownFlags.HasFlag(P11ActionFlags.LOG_OUT) || (options.flags.HasFlag(P11ActionFlags.LOG_OUT)))
                    {
                        // Without a session there is nothing to log out of, so the LOG_OUT bit
                        // stays set in options.flags.
                        if(options.session != 0)
                        {
                            // The stored pin is blanked and its type reset before C_Logout is
                            // called, so the credential is cleared from the token details even
                            // when the logout fails.
                            options.supportedCard.slotDetails.tokenDetails.pin = string.Empty;
                            options.supportedCard.slotDetails.tokenDetails.pinType = CK_USER_TYPE.PKCSNULLPIN;

                            options.flags &= ~P11ActionFlags.LOG_OUT;

                            // C_Logout ends the login for every session the application has with
                            // that token, not only for this handle.
                            ckRes = options.supportedCard.wrapper.C_Logout(options.session);

                            if (ckRes != PKCS11ReturnCode.OK)
                                throw new PKCS11Exception("C_Logout failed", ckRes);
                        }

                    }

                    //Destory Session            

                    if (tearDownFlags.HasFlag(P11ActionFlags.CREATE_SESSION) || tearDownFlags.HasFlag(P11ActionFlags.DESTROY_SESSION) || (options.flags.HasFlag(P11ActionFlags.DESTROY_SESSION)))
                    {
                        if(options.session != 0)
                        {
                            // The DESTROY_SESSION bit is cleared before the close, so a failed
                            // close does not leave it set for the next call.
                            options.flags &= ~P11ActionFlags.DESTROY_SESSION;

                            // The session is closed after logout and before finalisation, because
                            // C_Finalize ends all remaining sessions anyway and logout needs a
                            // live handle.
                            ckRes = options.supportedCard.wrapper.C_CloseSession(options.session);
                            if (ckRes != PKCS11ReturnCode.OK)
                            {
                                // The handle is zeroed even when the close fails, so the request
                                // never keeps a handle the token refused to close.
                                options.session = 0;

                                throw new PKCS11Exception("C_CloseSession failed", ckRes);
                            }


                            options.session = 0;
                        }
                    }

                    //Finalize          

                    if (tearDownFlags.HasFlag(P11ActionFlags.INITIALIZE) || (options.flags.HasFlag(P11ActionFlags.FINALIZE)))
                    {
                        options.flags &= ~P11ActionFlags.FINALIZE;

                        // C_Finalize is skipped when the wrapper reports it is not initialised, so
                        // asking twice for finalisation still returns OK.
                        if (options.supportedCard?.wrapper.isInitialized == true)
                        {
                            ckRes = options.supportedCard.wrapper.C_Finalize(IntPtr.Zero);

                            if (ckRes != PKCS11ReturnCode.OK)
                                throw new PKCS11Exception("C_Finalize failed", ckRes);
                        }
                    }

                }
            }
            catch (Exception e)
            {
                string errMsg = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    ckRes = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred (1) - " + e.Message;
                }
                else
                {
                    ckRes = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred (1) - " + e.Message;
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return (ckRes);
        }


        /// <summary>
        /// Registry lookup for a detected card. It finds the DLL entry of provider type
        /// CSP_PROCESSOR for the card info in attribs and returns a config container pairing the
        /// two. The ATR is checked only for null and not read otherwise. If the registry is not
        /// loaded, the static access throws and WINSCARD_E_UNEXPECTED is returned.
        /// </summary>
        public static HSWinSCard.SCardFunctionReturnCodes OnGetP11CSPProviderForDetectedSmartCard(byte[] ATR, SCardReaderAttribs attribs, out SmartCardConfigContainer outSCConfigCont)
        {
            SCardFunctionReturnCodes                retCode             = SCardFunctionReturnCodes.OK;
            SmartCardInfo.SmartCardDLLEntry         dllEntry            = null;
            outSCConfigCont = null;

            try
            {
                if (ATR == null)
                    throw new SCardException("ATR argument is invalid", SCardFunctionReturnCodes.WINSCARD_E_INVALID_PARAMETER);

                if (attribs == null)
                    throw new SCardException("Smart Card Attributes argument is invalid", SCardFunctionReturnCodes.WINSCARD_E_INVALID_PARAMETER);

                // Any non-OK registry status, including no matching entry, is reported as
                // WINSCARD_F_INTERNAL_ERROR.
                if (HSSmartCardRegistryXML.SmartCardConfigXMLUtils.smartCardRegistry.GetSmartCardDLLEntryBySCardInfo(attribs.CardInfo, SCardInterfaceProviderType.CSP_PROCESSOR, out dllEntry) != CommonReturnCode.OK)
                    throw new SCardException("GetSmartCardInfoAssociationSCardInfo failed", SCardFunctionReturnCodes.WINSCARD_F_INTERNAL_ERROR);


                // The container's card info is the same one the registry was searched with, so
                // both refer to one object.
                outSCConfigCont = new SmartCardConfigContainer
                                {
                                    smartCardInfo           = attribs.CardInfo,
                                    activeSmartCardProcessor = dllEntry
                                };
            }
            catch (Exception e)

            {
                string errorMessage = null;

                // Only an SCardException of that exact type keeps its code. Everything else
                // becomes WINSCARD_E_UNEXPECTED.
                if (e.GetType() == typeof(SCardException))
                {
                    retCode = (e as SCardException).returnCode;
                    errorMessage = "SCard Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = SCardFunctionReturnCodes.WINSCARD_E_UNEXPECTED;
                    errorMessage = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errorMessage);
            }

            return (retCode);
        }
        /// <summary>
        /// Same lookup as OnGetP11CSPProviderForDetectedSmartCard, but for the PKCS11_WRAPPER
        /// provider type. A card registered under only one of the two types succeeds in only one of
        /// these methods.
        /// </summary>
        public static HSWinSCard.SCardFunctionReturnCodes OnGetP11LibraryForDetectedSmartCard(byte[] ATR, SCardReaderAttribs attribs, out SmartCardConfigContainer outSCConfigCont)
        {

            SCardFunctionReturnCodes                retCode = SCardFunctionReturnCodes.OK;
            SmartCardInfo.SmartCardDLLEntry         dllEntry = null;

            outSCConfigCont = null;

            try
            {
                if (ATR == null)
                    throw new SCardException("ATR argument is invalid", SCardFunctionReturnCodes.WINSCARD_E_INVALID_PARAMETER);

                if (attribs == null)
                    throw new SCardException("Smart Card Attributes argument is invalid", SCardFunctionReturnCodes.WINSCARD_E_INVALID_PARAMETER);

                if (HSSmartCardRegistryXML.SmartCardConfigXMLUtils.smartCardRegistry.GetSmartCardDLLEntryBySCardInfo(attribs.CardInfo, SCardInterfaceProviderType.PKCS11_WRAPPER, out dllEntry) != CommonReturnCode.OK)
                    throw new SCardException("GetSmartCardInfoAssociationSCardInfo failed", SCardFunctionReturnCodes.WINSCARD_F_INTERNAL_ERROR);

                outSCConfigCont = new SmartCardConfigContainer
                {
                    smartCardInfo           = attribs.CardInfo,
                    activeSmartCardProcessor = dllEntry
                };
            }
            catch (Exception e)
            {
                string errorMessage = null;

                if (e.GetType() == typeof(SCardException))
                {
                    retCode = (e as SCardException).returnCode;
                    errorMessage = "SCard Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = SCardFunctionReturnCodes.WINSCARD_E_UNEXPECTED;
                    errorMessage = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errorMessage);
            }

            return (retCode);
        }


        /// <summary>
        /// Builds a DER certificate signing request for a key pair on the token, in order. It wraps
        /// the public key bytes into CryptoAPI public-key info and encodes the X.500 subject
        /// string. It then encodes the request info and signs that encoding on the token with
        /// CSRDetails.signingMechanism. Finally it wraps request info, signature and algorithm OID
        /// into the signed structure. Each step must succeed before the next, and outCSR is null on
        /// any failure.
        /// </summary>
        public static PKCS11ReturnCode PKCS11CreateCSR(PKCS11Wrapper wrapper, uint session, byte[] ASN1PublicKeyData, uint hPrivateKey, string X500CertString, P11CSRDetails CSRDetails, out byte[] outCSR )
        {
            PKCS11ReturnCode ckRes      = PKCS11ReturnCode.OK;
            // Stays zeroed unless ASN1PublicKeyToCertPublicKeyInfo succeeds. When that step fails,
            // the finally call to freePublicKeyInfo finds zero pointers and frees nothing.
            CERT_PUBLIC_KEY_INFO       pubKeyInfo = new CERT_PUBLIC_KEY_INFO();
            outCSR = null;

            try
            {
                byte[]                  encodedName             = null;
                byte[]                  encodedRequestInfo      = null;
                byte[]                  signature               = null;
                byte[]                  retVal                  = null;

                if (wrapper == null)
                    throw new PKCS11Exception("The PKCS#11 Wrapper argument is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);

                // A zero handle counts as no handle for both the session and the private key.
                if (session == 0)
                    throw new PKCS11Exception("The session argument is invalid", PKCS11ReturnCode.SESSION_HANDLE_INVALID);

                if (hPrivateKey == 0)
                    throw new PKCS11Exception("The private key handle is invalid", PKCS11ReturnCode.KEY_HANDLE_INVALID);

                if (string.IsNullOrWhiteSpace(X500CertString))
                    throw new PKCS11Exception("The X500 Certificate String argument is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);

                if (ASN1PublicKeyData == null)
                    throw new PKCS11Exception("ASN1 Public Key Data argument is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);

                // Only the OID is checked for presence. The signing mechanism is not compared with
                // it here.
                if(string.IsNullOrEmpty(CSRDetails.signatureAlgorithmOID))
                    throw new PKCS11Exception("CSRDetails Signature Alogrithm OID argument is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);


                // The ref overload fills pubKeyInfo with two unmanaged buffers that this method
                // owns until its finally block.
                ckRes = ASN1PublicKeyToCertPublicKeyInfo(ASN1PublicKeyData, ref pubKeyInfo);
                if (ckRes != PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("ASN1PublicKeyToCertPublicKeyInfo failed", ckRes);


                // The subject string is validated again inside the helper, which also rejects
                // whitespace-only input.
                ckRes = X500CertStringToEncodedCertificateName(X500CertString, out encodedName);
                if (ckRes != PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("X500CertStringToEncodedCertificateName failed", ckRes);


                // The key buffers inside pubKeyInfo must stay allocated until this encoding is
                // done, which is why they are freed only in finally.
                ckRes = buildAndEncodeCertRequestInfo(encodedName, ref pubKeyInfo, out encodedRequestInfo);
                if (ckRes != PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("X500CertStringToEncodedCertificateName failed", ckRes);


                // signingMechanism is passed by reference from CSRDetails straight into
                // C_SignInit.
                ckRes = signData(wrapper, session, hPrivateKey, ref CSRDetails.signingMechanism, encodedRequestInfo, out signature);
                if (ckRes != PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("signData failed", ckRes);


                // The signature is declared BIG_ENDIAN, so finalizeCSR reverses a copy of its
                // bytes before encoding.
                ckRes = finalizeCSR(encodedRequestInfo, signature, P11ENDIANTYPE.BIG_ENDIAN, CSRDetails.signatureAlgorithmOID, out retVal);
                if (ckRes != PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("X500CertStringToEncodedCertificateName failed", ckRes);


                outCSR = retVal;
            }
            catch (Exception e)
            {
                string errMsg = null;
                // Reset in the catch so that a failure in any step hands back null and never a
                // half-built value.
                outCSR        = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    ckRes = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    ckRes = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }
            finally
            {
                // Releases the key and parameter buffers on every path, after every encoding that
                // points at them has finished.
                freePublicKeyInfo(ref pubKeyInfo);
            }

            return (ckRes);
        }


        /// <summary>
        /// String form of PKCS11CreateCSR. It Base64-encodes the DER request. When CSRFormat is
        /// FORMATTED it splits the text into 64-character lines between the request header and
        /// footer, each line ending in a newline. On failure outCSR is an empty string, not null.
        /// </summary>
        public static PKCS11ReturnCode PKCS11CreateCSR(PKCS11Wrapper wrapper, uint session, byte[] ASN1PublicKeyData, uint hPrivateKey, string X500CertString, P11CSRDetails CSRDetails,  out string outCSR)
        {
            PKCS11ReturnCode ckRes = PKCS11ReturnCode.OK;
            outCSR = null;
            byte[] tmpOutCSR = null;

            string tmpOutCSRFormatted = string.Empty;

            outCSR = string.Empty;
            try
            {
                ckRes = PKCS11CreateCSR(wrapper, session, ASN1PublicKeyData, hPrivateKey, X500CertString, CSRDetails, out tmpOutCSR);
                if (ckRes != PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("PKCS11CreateCSR (byte[] CSR) failed", ckRes);

                tmpOutCSRFormatted = Convert.ToBase64String(tmpOutCSR);

                // Any other format returns one unbroken Base64 line with no markers and no
                // trailing newline.
                if (CSRDetails.CSRFormat == P11CSRFormat.FORMATTED)
                {
                    // Adds a newline after every full 64-character run. Example: 150 characters
                    // become lines of 64, 64 and 22, with the last line not yet ended, while a
                    // 128-character body already ends in a newline.
                    tmpOutCSRFormatted = System.Text.RegularExpressions.Regex.Replace(tmpOutCSRFormatted, ".{64}", "$0\n");

                    tmpOutCSRFormatted = _CSRBeginHeader + "\n" + tmpOutCSRFormatted;
                    // Adds the newline the regex did not, so the footer always starts on its own
                    // line. In the 128-character case nothing is added.
                    if (tmpOutCSRFormatted[tmpOutCSRFormatted.Length - 1] != '\n')
                        tmpOutCSRFormatted += "\n";

                    tmpOutCSRFormatted += _CSREndHeader + "\n";
                }

                // Assigned only after formatting, so a caller never sees a partly formatted
                // string.
                outCSR = tmpOutCSRFormatted;
            }
            catch (Exception e)
            {
                string errMsg = null;
                outCSR = string.Empty;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    ckRes = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    ckRes = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return (ckRes);
        }
        /// <summary>
        /// Builds a public-key info structure for the given key bytes. CryptEncodeObject runs only
        /// as a size query, to check that CryptoAPI accepts the structure. The caller must release
        /// the key and parameter buffers in outPKInfo with freePublicKeyInfo.
        /// </summary>
        public static PKCS11ReturnCode ASN1PublicKeyToCertPublicKeyInfo(byte[] ASN1KeyData, out CERT_PUBLIC_KEY_INFO? outPKInfo)
        {
            PKCS11ReturnCode    retCode = PKCS11ReturnCode.OK;
            CERT_PUBLIC_KEY_INFO    tmpPubKeyInfo;

            IntPtr      pubKeyPtr       = IntPtr.Zero;
            IntPtr      algParamsPtr    = IntPtr.Zero;
            IntPtr      pObjectData     = IntPtr.Zero;
            int         encodedLen      = 0;

            // outPKInfo starts without a value and gets one only on success. HasValue therefore
            // tells the caller whether there are buffers to free.
            outPKInfo = new CERT_PUBLIC_KEY_INFO?();

           
            try
            {
                // A null ASN1KeyData throws here, and the method returns EXCEPTION_OCCURRED with
                // both pointers still zero.
                pubKeyPtr   = UnmanagedMemoryUtils.AllocateMemory(ASN1KeyData.Length);

                Marshal.Copy(ASN1KeyData, 0, pubKeyPtr, ASN1KeyData.Length);


                // The algorithm parameters are a fixed two-byte value in their own buffer.
                // P11ObjectContainerToCertPublicKey supplies the same two bytes.
                algParamsPtr = UnmanagedMemoryUtils.AllocateMemory(2);

                Marshal.Copy(new byte[] { 0x05, 0x00 }, 0, algParamsPtr, 2);


                tmpPubKeyInfo                       = new CERT_PUBLIC_KEY_INFO();
                // The algorithm is always labelled with the RSA OID, whatever the key bytes hold.
                tmpPubKeyInfo.Algorithm.pszObjId    = PKCS11Crypt.szOID_RSA_RSA;

                tmpPubKeyInfo.Algorithm.Parameters.cbData = 2;
                tmpPubKeyInfo.Algorithm.Parameters.pbData = algParamsPtr;

                // The lengths are taken from the managed array, so cbData always matches the size
                // of the copy in pubKeyPtr.
                tmpPubKeyInfo.PublicKey.cbData = (uint)ASN1KeyData.Length;
                tmpPubKeyInfo.PublicKey.pbData = pubKeyPtr;


                // The structure is marshalled into unmanaged memory only for the CryptEncodeObject
                // check. The returned structure is the managed one, which holds the same two
                // buffer pointers.
                CommonReturnCode cRes = UnmanagedMemoryUtils.StructureToIntPtr(tmpPubKeyInfo, ref pObjectData);

                if (cRes != CommonReturnCode.OK)
                    throw new PKCS11Exception("StructureToIntPtr failed. " + HSUtils.StringValueExtension.ToStringValue(cRes), PKCS11ReturnCode.HOST_MEMORY);


                // With a null output buffer CryptEncodeObject only reports the encoded length.
                // encodedLen is then discarded, so success here means only that CryptoAPI accepted
                // the structure.
                if (HSCryptoAPI.CryptoAPI.CryptEncodeObject((int)EncodingTypes.PKCS_7_ASN_ENCODING | (int)EncodingTypes.X509_ASN_ENCODING, (int)LPSTR.X509_PUBLIC_KEY_INFO, pObjectData, null, ref encodedLen) == false)
                {
                    // The Windows error is read right after the failing call, before any other
                    // call can overwrite it.
                    int WinError = HSUtils.Utilities.GetLastError();
                    throw new PKCS11Exception("CryptEncodeObject failed. WinError " + HSUtils.Utilities.GetLastErrorMessage(WinError), PKCS11ReturnCode.FUNCTION_FAILED);
                }

                outPKInfo = tmpPubKeyInfo;
            }
            catch(Exception e)
            {
                string errorMessage = null;

                if(e.GetType() == typeof(PKCS11Exception))
                {
                    retCode         = (e as PKCS11Exception).returnCode;
                    errorMessage    = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode      = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errorMessage = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errorMessage);

                // On failure the buffers are freed here, because the caller never receives them.
                // On success they belong to the caller.
                if (pubKeyPtr != IntPtr.Zero)
                    UnmanagedMemoryUtils.FreeMemory(ref pubKeyPtr);

                if (algParamsPtr != IntPtr.Zero)
                    UnmanagedMemoryUtils.FreeMemory(ref algParamsPtr);
            }
            finally
            {
                if (pObjectData != IntPtr.Zero)
                {
                    // DestroyStructure releases what the marshaller allocated for the unmanaged
                    // copy, such as the OID string, before the block itself is freed. The IntPtr
                    // buffers are not touched by it.
                    Marshal.DestroyStructure<CERT_PUBLIC_KEY_INFO>(pObjectData);
                    UnmanagedMemoryUtils.FreeMemory(ref pObjectData);
                }
            }

            return (retCode);
        }

        /// <summary>
        /// Same as the out overload: the key and parameter buffers stay allocated in outPKInfo, and
        /// the caller must release them with freePublicKeyInfo.
        /// </summary>
        public static PKCS11ReturnCode ASN1PublicKeyToCertPublicKeyInfo(byte[] ASN1KeyData, ref CERT_PUBLIC_KEY_INFO outPKInfo)
        {
            PKCS11ReturnCode    retCode         = PKCS11ReturnCode.OK;
            CERT_PUBLIC_KEY_INFO    tmpPubKeyInfo;

            IntPtr      pubKeyPtr           = IntPtr.Zero;
            IntPtr      algParamsPtr        = IntPtr.Zero;
            IntPtr      pObjectData         = IntPtr.Zero;
            int encodedLen = 0;
           
            try
            {
                // A null ASN1KeyData throws here. outPKInfo then keeps what the caller passed,
                // which in PKCS11CreateCSR is the zeroed structure.
                pubKeyPtr = UnmanagedMemoryUtils.AllocateMemory(ASN1KeyData.Length);

                Marshal.Copy(ASN1KeyData, 0, pubKeyPtr, ASN1KeyData.Length);


                algParamsPtr = UnmanagedMemoryUtils.AllocateMemory(2);

                Marshal.Copy(new byte[] { 0x05, 0x00 }, 0, algParamsPtr, 2);


                tmpPubKeyInfo                       = new CERT_PUBLIC_KEY_INFO();
                tmpPubKeyInfo.Algorithm.pszObjId    = PKCS11Crypt.szOID_RSA_RSA;

                tmpPubKeyInfo.Algorithm.Parameters.cbData = 2;
                tmpPubKeyInfo.Algorithm.Parameters.pbData = algParamsPtr;

                tmpPubKeyInfo.PublicKey.cbData = (uint)ASN1KeyData.Length;
                tmpPubKeyInfo.PublicKey.pbData = pubKeyPtr;


                CommonReturnCode cRes = UnmanagedMemoryUtils.StructureToIntPtr(tmpPubKeyInfo, ref pObjectData);

                if (cRes != CommonReturnCode.OK)
                    throw new PKCS11Exception("StructureToIntPtr failed. " + HSUtils.StringValueExtension.ToStringValue(cRes), PKCS11ReturnCode.HOST_MEMORY);


                if (HSCryptoAPI.CryptoAPI.CryptEncodeObject((int)EncodingTypes.PKCS_7_ASN_ENCODING | (int)EncodingTypes.X509_ASN_ENCODING, (int)LPSTR.X509_PUBLIC_KEY_INFO, pObjectData, null, ref encodedLen) == false)
                {
                    int WinError = HSUtils.Utilities.GetLastError();
                    throw new PKCS11Exception("CryptEncodeObject failed. WinError " + HSUtils.Utilities.GetLastErrorMessage(WinError), PKCS11ReturnCode.FUNCTION_FAILED);
                }

                // outPKInfo is written only on success, so a failure never leaves it pointing at
                // freed buffers.
                outPKInfo = tmpPubKeyInfo;
            }
            catch (Exception e)
            {
                string errorMessage = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retCode = (e as PKCS11Exception).returnCode;
                    errorMessage = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errorMessage = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errorMessage);

                // Freed here because outPKInfo was never given these pointers.
                if (pubKeyPtr != IntPtr.Zero)
                    UnmanagedMemoryUtils.FreeMemory(ref pubKeyPtr);

                if (algParamsPtr != IntPtr.Zero)
                    UnmanagedMemoryUtils.FreeMemory(ref algParamsPtr);
            }
            finally
            {                
                if (pObjectData != IntPtr.Zero)
                {
                    // Releases only the marshalled copy; the key and parameter buffers live on in
                    // outPKInfo.
                    Marshal.DestroyStructure<CERT_PUBLIC_KEY_INFO>(pObjectData);
                    UnmanagedMemoryUtils.FreeMemory(ref pObjectData);
                }
            }

            return (retCode);
        }


        /// <summary>
        /// Frees the parameter and key buffers that ASN1PublicKeyToCertPublicKeyInfo put into the
        /// structure. Zero pointers are skipped, so a structure that was never filled frees
        /// nothing. Errors are logged and never returned.
        /// </summary>
        public static void freePublicKeyInfo(ref CERT_PUBLIC_KEY_INFO pkInfo)
        {
            try
            {
                if (pkInfo.Algorithm.Parameters.pbData != IntPtr.Zero)
                    UnmanagedMemoryUtils.FreeMemory(ref pkInfo.Algorithm.Parameters.pbData);

                if (pkInfo.PublicKey.pbData != IntPtr.Zero)
                    UnmanagedMemoryUtils.FreeMemory(ref pkInfo.PublicKey.pbData);
            }
            catch (Exception e)
            {
                string errorMessage = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    errorMessage = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    errorMessage = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errorMessage);
            }
        }

        /// <summary>
        /// Encodes an X.500 string such as "CN=Test, O=Example" into DER name bytes with
        /// CertStrToName. It first asks for the size with a null buffer, then fills a buffer of
        /// that size. CERT_NAME_STR_REVERSE_FLAG reverses the order of the relative distinguished
        /// names in the encoding.
        /// </summary>
        public static PKCS11ReturnCode X500CertStringToEncodedCertificateName(string X500CertString, out byte[] outEncodedData)
        {
            PKCS11ReturnCode    retCode     = PKCS11ReturnCode.OK;
            byte[]              data        = null;
            // bufferLen is both input and output: 0 for the size query, then the required length,
            // then the length written.
            uint                bufferLen   = 0;

            outEncodedData = null;
            try
            {
                if (string.IsNullOrWhiteSpace(X500CertString))
                    throw new PKCS11Exception("X500 Certificate String is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);

                // The size query and the encoding pass use the same flags and string, so the
                // length from this call fits the second call.
                if (CryptoAPI.CertStrToName((uint)EncodingTypes.PKCS_7_ASN_ENCODING | (uint)EncodingTypes.X509_ASN_ENCODING, X500CertString, (uint)HSCryptoAPI.CertStrType.CERT_NAME_STR_REVERSE_FLAG  | (uint)HSCryptoAPI.CertStrType.CERT_OID_NAME_STR, IntPtr.Zero, null, ref bufferLen, null) == false)
                {
                    int WinError = HSUtils.Utilities.GetLastError();
                    throw new PKCS11Exception("CertStrToName size failed. WinError Code: " + HSUtils.Utilities.GetLastErrorMessage(WinError), PKCS11ReturnCode.CRYPTOAPI_FAILED);
                }
                else
                {
                    // Allocated from the first call's length and returned as it is after the
                    // second call.
                    data = new byte[bufferLen];

                    if (CryptoAPI.CertStrToName((uint)EncodingTypes.PKCS_7_ASN_ENCODING | (uint)EncodingTypes.X509_ASN_ENCODING, X500CertString, (uint)HSCryptoAPI.CertStrType.CERT_NAME_STR_REVERSE_FLAG | (uint)HSCryptoAPI.CertStrType.CERT_OID_NAME_STR, IntPtr.Zero, data, ref bufferLen, null) == false)
                    {
                        int WinError = HSUtils.Utilities.GetLastError();
                        throw new PKCS11Exception("CertStrToName encoding failed. WinError Code: " + HSUtils.Utilities.GetLastErrorMessage(WinError), PKCS11ReturnCode.CRYPTOAPI_FAILED);
                    }
                }

                // Assigned only after both calls succeed. The catch resets it to null.
                outEncodedData = data;
            }
            catch (Exception e)
            {
                string errorMessage = null;
                outEncodedData = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retCode = (e as PKCS11Exception).returnCode;
                    errorMessage = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errorMessage = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errorMessage);
            }

            return (retCode);
        }

        /// <summary>
        /// Wraps an encoded subject name and public-key info in a version-0 CERT_REQUEST_INFO with
        /// no attributes. It DER-encodes the result with CryptEncodeObjectEx as X509_CERT_REQUEST,
        /// first asking for the size and then filling a buffer. The public-key buffers remain owned
        /// by the caller; only the name copy and the marshalled structure are freed here.
        /// </summary>
        public static PKCS11ReturnCode buildAndEncodeCertRequestInfo(byte[] encodedCertName, ref CERT_PUBLIC_KEY_INFO publicKeyInfo, out byte[] outRequestInfo)
        {
            PKCS11ReturnCode retCode = PKCS11ReturnCode.OK;
            CERT_REQUEST_INFO certRequestInfo = new CERT_REQUEST_INFO();

            IntPtr nameBufferPtr = IntPtr.Zero;
            IntPtr certRequestInfoBufferPtr = IntPtr.Zero;
            byte[] encodedCertRequestInfo = null;
            uint bufferLen = 0;

            outRequestInfo = null;

            try
            {
                // A null encodedCertName throws here, giving EXCEPTION_OCCURRED and a null result.
                nameBufferPtr = UnmanagedMemoryUtils.AllocateMemory(encodedCertName.Length);
                Marshal.Copy(encodedCertName, 0, nameBufferPtr, encodedCertName.Length);
                                
                {
                    certRequestInfo.Subject.cbData = (uint)encodedCertName.Length;
                    certRequestInfo.Subject.pbData = nameBufferPtr;
                    certRequestInfo.cAttribute = 0;
                    certRequestInfo.rgAttribute = null;
                    certRequestInfo.dwVersion = 0;
                    // This is a struct copy, so the request points at the caller's key and
                    // parameter buffers. Those must still be allocated when the encoding below
                    // runs.
                    certRequestInfo.SubjectPublicKeyInfo = publicKeyInfo;
      
                }

                certRequestInfoBufferPtr = UnmanagedMemoryUtils.AllocateMemory(Marshal.SizeOf(certRequestInfo));
                // false means the block is fresh, so there is no earlier content for
                // StructureToPtr to release.
                Marshal.StructureToPtr(certRequestInfo, certRequestInfoBufferPtr, false);


                // Only X509_ASN_ENCODING is passed here. The first call, with a null buffer,
                // returns the required length in bufferLen.
                if (CryptoAPI.CryptEncodeObjectEx((uint)EncodingTypes.X509_ASN_ENCODING, (uint)LPSTR.X509_CERT_REQUEST, certRequestInfoBufferPtr, (uint)EncodeObjectFlags.NONE, IntPtr.Zero, null, ref bufferLen) == false)
                {
                    throw new PKCS11Exception("CryptEncodeObjectEx(1) failed", PKCS11ReturnCode.FUNCTION_FAILED);
                }
                else
                {
                    encodedCertRequestInfo = new byte[bufferLen];

                    // The second call writes into an array of the length from the first call and
                    // updates bufferLen.
                    if (CryptoAPI.CryptEncodeObjectEx((uint)EncodingTypes.X509_ASN_ENCODING, (uint)LPSTR.X509_CERT_REQUEST, certRequestInfoBufferPtr, (uint)EncodeObjectFlags.NONE, IntPtr.Zero, encodedCertRequestInfo, ref bufferLen) == false)
                    {
                        throw new PKCS11Exception("CryptEncodeObjectEx(2) failed", PKCS11ReturnCode.FUNCTION_FAILED);
                    }
                }

                outRequestInfo = encodedCertRequestInfo;
            }
            catch (Exception e)
            {
                string errMsg = null;
                outRequestInfo = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retCode = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }
            finally
            {
                if (nameBufferPtr != IntPtr.Zero)
                {
                    UnmanagedMemoryUtils.FreeMemory(ref nameBufferPtr);
                    nameBufferPtr = IntPtr.Zero;
                }


                if (certRequestInfoBufferPtr != IntPtr.Zero)
                {
                    // Releases what the marshaller allocated for the copy before the block itself
                    // is freed. The caller's key buffers stay allocated.
                    Marshal.DestroyStructure<CERT_REQUEST_INFO>(certRequestInfoBufferPtr);
                    UnmanagedMemoryUtils.FreeMemory(ref certRequestInfoBufferPtr);
                    certRequestInfoBufferPtr = IntPtr.Zero;
                }
            }

            return (retCode);
        }

        /// <summary>
        /// Builds the final signed structure. The to-be-signed bytes, the signature and the
        /// algorithm OID are copied to unmanaged memory and marshalled as CERT_SIGNED_CONTENT_INFO.
        /// The structure is DER-encoded with CryptEncodeObjectEx as X509_CERT, first asking for the
        /// size and then filling a buffer. The caller's arrays are not modified.
        /// </summary>
        public static PKCS11ReturnCode finalizeCSR(byte[] certInfo, byte[] signature, P11ENDIANTYPE signatureEndian, string signatureAlgorithm, out byte[] outCSR)
        {
            PKCS11ReturnCode retCode = PKCS11ReturnCode.OK;

            CERT_SIGNED_CONTENT_INFO certSignedContent  = new CERT_SIGNED_CONTENT_INFO();
            outCSR = null;

            IntPtr digitalSigPtr    = IntPtr.Zero;
            IntPtr infoPtr          = IntPtr.Zero;
            IntPtr bufferPtr        = IntPtr.Zero;
            byte[] encodedCSR       = null;
            uint bufferLen = 0;

            byte[]  tmpSignature    = null;

            try
            {
                if (certInfo == null)
                    throw new PKCS11Exception("certificate information argument is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);

                if (signature == null)
                    throw new PKCS11Exception("signature argument is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);

                // CLIB_NATIVE_ENDIAN is rejected outright. Any other value except BIG_ENDIAN
                // passes the signature through without reversing it.
                if (signatureEndian == P11ENDIANTYPE.CLIB_NATIVE_ENDIAN)
                    throw new PKCS11Exception("Signature Endian type is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);

                if (signatureEndian == P11ENDIANTYPE.BIG_ENDIAN)
                {
                    // A copy is reversed so the caller's signature keeps its order. For example,
                    // bytes 01 02 03 are stored as 03 02 01 in the encoded structure.
                    tmpSignature = new byte[signature.Length];
                    signature.CopyTo(tmpSignature, 0);
                    Array.Reverse(tmpSignature);
                }
                else
                    tmpSignature = signature;


                digitalSigPtr = UnmanagedMemoryUtils.AllocateMemory(tmpSignature.Length);
                Marshal.Copy(tmpSignature, 0, digitalSigPtr, tmpSignature.Length);


                infoPtr = UnmanagedMemoryUtils.AllocateMemory(certInfo.Length);
                // The request info is copied to its own buffer so the structure can point at it
                // during encoding.
                Marshal.Copy(certInfo, 0, infoPtr, certInfo.Length);


                certSignedContent.ToBeSigned.cbData = (uint)certInfo.Length;
                certSignedContent.ToBeSigned.pbData = infoPtr;
                // The length is taken from the original array, which equals the length of the copy
                // in both branches.
                certSignedContent.Signature.cbData = (uint)signature.Length;
                certSignedContent.Signature.pbData = digitalSigPtr;
                // The OID string is marshalled into bufferPtr by StructureToPtr and released by
                // DestroyStructure in finally.
                certSignedContent.SignatureAlgorithm.pszObjId = signatureAlgorithm;


                bufferPtr = UnmanagedMemoryUtils.AllocateMemory(Marshal.SizeOf(certSignedContent));
                Marshal.StructureToPtr(certSignedContent, bufferPtr, false);


                // Both encoding types are passed, in either order, for the size query and for the
                // encoding pass.
                if (CryptoAPI.CryptEncodeObjectEx((uint)EncodingTypes.X509_ASN_ENCODING | (uint)EncodingTypes.PKCS_7_ASN_ENCODING, (uint)LPSTR.X509_CERT, bufferPtr, (uint)EncodeObjectFlags.NONE, IntPtr.Zero, null, ref bufferLen) == false)
                {
                    throw new PKCS11Exception("CryptEncodeObjectEx(1) failed", PKCS11ReturnCode.FUNCTION_FAILED);
                }
                else
                {
                    encodedCSR = new byte[bufferLen];

                    if (CryptoAPI.CryptEncodeObjectEx((uint)EncodingTypes.PKCS_7_ASN_ENCODING | (uint)EncodingTypes.X509_ASN_ENCODING, (uint)LPSTR.X509_CERT, bufferPtr, (uint)EncodeObjectFlags.NONE, IntPtr.Zero, encodedCSR, ref bufferLen) == false)
                    {
                        throw new PKCS11Exception("CryptEncodeObjectEx(2) failed", PKCS11ReturnCode.FUNCTION_FAILED);
                    }
                }

                outCSR = encodedCSR;

            }
            catch (Exception e)
            {
                string errMsg = null;
                outCSR = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retCode = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }
            finally
            {
                // The three buffers are freed on every path. Only bufferPtr needs
                // DestroyStructure, because it alone holds marshaller-allocated fields.
                if (digitalSigPtr != IntPtr.Zero)
                {
                    UnmanagedMemoryUtils.FreeMemory(ref digitalSigPtr);
                    digitalSigPtr = IntPtr.Zero;
                }

                if (infoPtr != IntPtr.Zero)
                {
                    UnmanagedMemoryUtils.FreeMemory(ref infoPtr);
                    infoPtr = IntPtr.Zero;
                }

                if (bufferPtr != IntPtr.Zero)
                {
                    Marshal.DestroyStructure<CERT_SIGNED_CONTENT_INFO>(bufferPtr);
                    UnmanagedMemoryUtils.FreeMemory(ref bufferPtr);
                    bufferPtr = IntPtr.Zero;
                }
            }

            return (retCode);
        }

        /// <summary>
        /// Builds the DER encoding of an RSA public key from its modulus and exponent attributes.
        /// Each value is copied from the attribute's unmanaged buffer and wrapped as an INTEGER
        /// TLV. The TLV is then added to a SEQUENCE held in derKey, modulus first and exponent
        /// second. Both attributes must have the right type and a non-zero length.
        /// </summary>
        public static PKCS11ReturnCode createASN1DERPublicKey(CK_ATTRIBUTE? ptrModulus, CK_ATTRIBUTE? ptrExponent, out byte[] outASN1Key)
        {
            PKCS11ReturnCode retCode = PKCS11ReturnCode.OK;
            HSASN1DERUtils.ASN1ReturnCode asnRetCode = HSASN1DERUtils.ASN1ReturnCode.OK;

            byte[]          derEntries      = null; // Contains DER encoded key components
            int             entryCur        = 0;    // Current index - used to populate the derEntries array with encoded subcomponents
            byte[]          derKey          = null; // Contains DER encoded key components
            int             keyCur          = 0;    // Current index - used to populate the derKey array with encoded subcomponents
            byte[]          localKeyCompBuf = null; // Contains local copy of the key components

            outASN1Key  = null;

            try
            {
                if(ptrModulus == null || ptrExponent == null)
                    throw new PKCS11Exception("One or more of the Attribute arguments is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);

                // The type checks run after the null check, so the null-conditional here never
                // sees null.
                if (ptrModulus?.type != CK_ATTRIBUTE_TYPE.CKA_MODULUS)
                    throw new PKCS11Exception("Modulus argument is of the wrong type. Attributes should be CKA_MODULUS", PKCS11ReturnCode.ARGUMENTS_BAD);

                if (ptrExponent?.type != CK_ATTRIBUTE_TYPE.CKA_PUBLIC_EXPONENT)
                    throw new PKCS11Exception("Exponent argument is of the wrong type. Attributes should be CKA_PUBLIC_EXPONENT", PKCS11ReturnCode.ARGUMENTS_BAD);

                // A zero-length attribute is refused because no INTEGER can be built from it.
                if (ptrModulus == null || ptrModulus?.ulValueLen == 0)
                    throw new PKCS11Exception("One or more of the arguments for the Modulus attribute contains invalid data or invalid data size", PKCS11ReturnCode.ARGUMENTS_BAD);

                if (ptrExponent == null || ptrExponent?.ulValueLen == 0)
                    throw new PKCS11Exception("One or more of the arguments for the Exponent attribute contains invalid data or invalid data size", PKCS11ReturnCode.ARGUMENTS_BAD);

                //Modulus

                derEntries = null;
                // The four cursors start from empty for each call, so nothing from an earlier key
                // leaks into this encoding.
                entryCur   = 0;
                derKey     = null;
                keyCur     = 0;


                // Reads ulValueLen bytes from pValue, so the attribute must still own a live
                // buffer of at least that length.
                localKeyCompBuf = ConversionUtilities.IntPtrToByteArray(ptrModulus.Value.pValue, (int)ptrModulus.Value.ulValueLen);

                asnRetCode = HSASN1DERUtils.ASN1Encoder.CreateDERTLVEntry(HSASN1DERUtils.ASN1TYPE.INTEGER, localKeyCompBuf.Length, localKeyCompBuf, ref derEntries, ref entryCur);
                if (asnRetCode != HSASN1DERUtils.ASN1ReturnCode.OK)
                {
                    // The code set here is replaced in the catch. An ASN1DERException is not a
                    // PKCS11Exception, so these failures return HOST_MEMORY.
                    retCode = PKCS11ReturnCode.FUNCTION_FAILED;
                    throw new HSASN1DERUtils.ASN1DERException("Failed to create TLV Entry (1)", asnRetCode);
                }

                // The sequence is extended in place through derKey and keyCur, so the exponent
                // step below appends after the modulus.
                asnRetCode = HSASN1DERUtils.ASN1Encoder.AddDERTLVToSequence(derEntries, entryCur, ref derKey, ref keyCur);
                if (asnRetCode != HSASN1DERUtils.ASN1ReturnCode.OK)
                {
                    retCode = PKCS11ReturnCode.FUNCTION_FAILED;
                    throw new HSASN1DERUtils.ASN1DERException("Failed to add TLV Entry to Sequence (1)", asnRetCode);
                }


                //Exponent

                localKeyCompBuf = ConversionUtilities.IntPtrToByteArray(ptrExponent.Value.pValue, (int)ptrExponent.Value.ulValueLen);

                asnRetCode = HSASN1DERUtils.ASN1Encoder.CreateDERTLVEntry(HSASN1DERUtils.ASN1TYPE.INTEGER, localKeyCompBuf.Length, localKeyCompBuf, ref derEntries, ref entryCur);
                if (asnRetCode != HSASN1DERUtils.ASN1ReturnCode.OK)
                {
                    retCode = PKCS11ReturnCode.FUNCTION_FAILED;
                    throw new HSASN1DERUtils.ASN1DERException("Failed to create TLV Entry (2)", asnRetCode);
                }

                asnRetCode = HSASN1DERUtils.ASN1Encoder.AddDERTLVToSequence(derEntries, entryCur, ref derKey, ref keyCur);
                if (asnRetCode != HSASN1DERUtils.ASN1ReturnCode.OK)
                {
                    retCode = PKCS11ReturnCode.FUNCTION_FAILED;
                    throw new HSASN1DERUtils.ASN1DERException("Failed to add TLV Entry to Sequence (2)", asnRetCode);
                }

                // Only the finished sequence is returned; the intermediate TLV buffer is not.
                outASN1Key = derKey;
            }
            catch (Exception e)
            {
                string errMsg = null;
                outASN1Key = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retCode = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {                    
                    // Every exception other than PKCS11Exception, including the encoder errors
                    // above and bad-pointer faults, is reported as HOST_MEMORY here. Elsewhere in
                    // this class such exceptions become EXCEPTION_OCCURRED.
                    retCode = PKCS11ReturnCode.HOST_MEMORY;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                _logger.Error(errMsg);
            }

            return (retCode);
        }


        /// <summary>
        /// Copies the CKA_VALUE attribute of a container into a managed byte array. outArray is
        /// assigned in finally: the copied bytes on success, null on any failure.
        /// </summary>
        public static PKCS11ReturnCode P11ObjectContainerGetCKA_VALUEAsByteArray(PKCS11ObjectContainer cont, out byte[] outArray)
        {
            PKCS11ReturnCode ckRes = PKCS11ReturnCode.OK;
            byte[] tmpArray = null;

            try
            {
                CK_ATTRIBUTE? attribVal   = null;


                if (cont == null)
                    throw new PKCS11Exception("PKCS11 Object Container is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);

                // A non-OK status ends the method. With OK, a null attribVal would throw at .Value
                // and return EXCEPTION_OCCURRED.
                ckRes = cont.findAttribute(CK_ATTRIBUTE_TYPE.CKA_VALUE, out attribVal);

                if (ckRes != PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("Failed to find CKA_VALUE attribute in PKCS11 Object Container", ckRes);


               tmpArray = ConversionUtilities.IntPtrToByteArray(attribVal.Value.pValue, (int)attribVal.Value.ulValueLen);                
            }
            catch (Exception e)
            {
                String errMsg = null;
                tmpArray = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    ckRes = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    ckRes = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                _logger.Error(errMsg);
            }
            finally
            {
                outArray = tmpArray;
            }

            return (ckRes);
        }

        /// <summary>
        /// Turns an RSA public-key container into a .NET PublicKey. It finds the modulus and
        /// exponent, DER-encodes them with createASN1DERPublicKey, and wraps them with the RSA OID
        /// and a fixed two-byte parameter value. pubKey is assigned in finally and is null on any
        /// failure.
        /// </summary>
        public static PKCS11ReturnCode P11ObjectContainerToCertPublicKey(PKCS11ObjectContainer cont, out System.Security.Cryptography.X509Certificates.PublicKey pubKey)
        {
            PKCS11ReturnCode ckRes = PKCS11ReturnCode.OK;
            System.Security.Cryptography.X509Certificates.PublicKey tmpPubKey = null;
            try
            {
                byte[] asnKey = null;

                CK_ATTRIBUTE? modAttrib   = null;
                CK_ATTRIBUTE? exponAttrib = null;

                if (cont == null)
                    throw new PKCS11Exception("PKCS11 Object Container is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);

                // Both attributes must already be in the container; nothing is read from the token
                // here.
                ckRes = cont.findAttribute(CK_ATTRIBUTE_TYPE.CKA_MODULUS, out modAttrib);

                if (ckRes != PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("Failed to find CKA_MODULUS attribute in PKCS11 Object Container", ckRes);


                ckRes = cont.findAttribute(CK_ATTRIBUTE_TYPE.CKA_PUBLIC_EXPONENT, out exponAttrib);

                if (ckRes != PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("Failed to find CKA_PUBLIC_EXPONENT attribute in PKCS11 Object Container", ckRes);


                ckRes = createASN1DERPublicKey(modAttrib, exponAttrib, out asnKey);

                if(ckRes != PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("Failed to create ASN1 DER Public Key", ckRes);

                // Encoding.ASCII maps the two characters of this literal to the same two bytes
                // that ASN1PublicKeyToCertPublicKeyInfo writes as its parameters.
                tmpPubKey = new System.Security.Cryptography.X509Certificates.PublicKey(new System.Security.Cryptography.Oid(PKCS11Crypt.szOID_RSA_RSA), new System.Security.Cryptography.AsnEncodedData(System.Text.Encoding.ASCII.GetBytes("\x05\x00")), new System.Security.Cryptography.AsnEncodedData(asnKey));

            }
            catch (Exception e)
            {
                string errMsg = null;
                tmpPubKey = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    ckRes = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    ckRes = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                _logger.Error(errMsg);
            }
            finally
            {
                pubKey = tmpPubKey;
            }

            return (ckRes);
        }

        /// <summary>
        /// Builds an X509Certificate2 from the CKA_VALUE bytes of a certificate container. Bytes
        /// that are not a certificate make the constructor throw, and the method returns
        /// EXCEPTION_OCCURRED with a null certificate.
        /// </summary>
        public static PKCS11ReturnCode P11ObjectContainerToX509Certificate2(PKCS11ObjectContainer cont, out System.Security.Cryptography.X509Certificates.X509Certificate2 x509Cert)
        {
            PKCS11ReturnCode ckRes = PKCS11ReturnCode.OK;
            System.Security.Cryptography.X509Certificates.X509Certificate2 tmpX509Cert = null;

            try
            {
                CK_ATTRIBUTE? attribVal   = null;

                if (cont == null)
                    throw new PKCS11Exception("PKCS11 Object Container is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);

                ckRes = cont.findAttribute(CK_ATTRIBUTE_TYPE.CKA_VALUE, out attribVal);

                if (ckRes != PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("Failed to find CKA_VALUE attribute in PKCS11 Object Container", ckRes);


                tmpX509Cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(ConversionUtilities.IntPtrToByteArray(attribVal.Value.pValue, (int)attribVal.Value.ulValueLen));
            }
            catch (Exception e)
            {
                String errMsg = null;
                tmpX509Cert = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    ckRes = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    ckRes = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                _logger.Error(errMsg);
            }
            finally
            {
                x509Cert = tmpX509Cert;
            }

            return (ckRes);
        }

        public static PKCS11ReturnCode createObject(PKCS11Wrapper wrapper, uint session)
        {
            return (PKCS11ReturnCode.FUNCTION_NOT_IMPLEMENTED);
        }

        /// <summary>
        /// Destroys every certificate, public key, private key and data object the session can see.
        /// It lists those four classes with ALL_CLASS_OBJECTS and runs a callback that calls
        /// C_DestroyObject on each and keeps none. The result is whatever enumerateCardContent
        /// returns, so the first destroy failure stops the run.
        /// </summary>
        public static PKCS11ReturnCode deleteAllCSPCardContent(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session)
        {         
             PKCS11ReturnCode ckRes = PKCS11ReturnCode.OK;

            try
            {
                List<PKCS11ObjectContainer> foundContainers     = null;

                onObjectDetectedExDelegate onDeleteSmartCardObjectEx = (PKCS11Wrapper w, P11TokenDetails d, uint s, ref PKCS11ObjectContainer ob, ref bool a, ref P11ObjectDetectedResult r) =>
                {
                    PKCS11ReturnCode objRes = PKCS11ReturnCode.OK;
                    // The callback always asks to continue, so it never ends the search early on
                    // its own.
                    r = P11ObjectDetectedResult.CONTINUE;
                    a = false; // Force  - Destroy Container Content
                    try
                    {
                        if (w == null)
                            throw new PKCS11Exception("wrapper argument is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);

                        // The handle comes from the container built during enumeration, so it is
                        // the token's own object handle.
                        objRes = w.C_DestroyObject(s, ob.getObjectHandle());
                        // For one specific loaded library name, OBJECT_HANDLE_INVALID from the
                        // destroy is turned into OK, so deletion continues past handles that
                        // library no longer recognises.
                        if ((w.loadedLibrary == "NhsCryptoki.dll") && (objRes == PKCS11ReturnCode.OBJECT_HANDLE_INVALID))
                        {
                            _logger.Warn("Oberthur PKCS#11 Library reproted CKR_OBJECT_HANDLE_INVALID during deletion. Possibly related to destruction of the Key Container before keys were destroyed. This error will be ignored.");
                            objRes = PKCS11ReturnCode.OK; // Possibly due to Oberthur library destroying objects of a different CKA_ID on the call to C_DestoryObject
                        }
                    }
                    catch (Exception e)
                    {
                        string errMsg = null;

                        if (e.GetType() == typeof(PKCS11Exception))
                        {
                            objRes = (e as PKCS11Exception).returnCode;
                            errMsg = "PKCS#11 Exception Occurred - " + e.Message + ".";
                        }
                        else
                        {
                            objRes = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                            errMsg = "Exception Occurred - " + e.Message + ".";
                        }

                        LogManager.GetCurrentClassLogger()?.Error(errMsg);
                    }

                    // A non-OK code here, unless it is CANCEL or OBJECT_NOT_FOUND, makes
                    // enumerateCardContent stop and return it.
                    return (objRes);
                };
    
                // foundContainers stays null on success because no object is kept.
                ckRes = enumerateCardContent(wrapper, tokenDetails, session, new CK_OBJECT[] { CK_OBJECT.CKO_CERTIFICATE, CK_OBJECT.CKO_PUBLIC_KEY, CK_OBJECT.CKO_PRIVATE_KEY, CK_OBJECT.CKO_DATA }, P11ENUMERATE.ALL_CLASS_OBJECTS, onDeleteSmartCardObjectEx, ref foundContainers);
            }
            catch (Exception e)
            {
                _logger.Error("Exception Occurred - " + e.Message + ".");
            }

            return (ckRes);
        }
        /// <summary>
        /// Destroys every object found by a search with an empty template, using the handle-based
        /// enumerateCardContent and onDeleteSmartCardObject. Only one C_FindObjects batch of up to
        /// MAX_OBJECT_COUNT handles is read, so a token holding more objects keeps the rest after
        /// one call.
        /// </summary>
        public static PKCS11ReturnCode deleteAllCardContent(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session)
        {
            PKCS11ReturnCode ckRes = PKCS11ReturnCode.OK;

            try
            {
                onObjectDetectedDelegate onDeleteObject = new onObjectDetectedDelegate(onDeleteSmartCardObject);
                // A null template with count 0 matches every object the session can see, as
                // PKCS#11 defines for C_FindObjectsInit.
                ckRes = enumerateCardContent(wrapper, tokenDetails, session, null, 0, onDeleteObject);
            }
            catch (Exception e)
            {
                _logger.Error("Exception Occurred - " + e.Message + ".");
            }

            return (ckRes);
        }

        /// <summary>
        /// Callback for the handle-based search: destroys one object and always asks the search to
        /// continue. A null wrapper gives ARGUMENTS_BAD, which the search treats as fatal.
        /// </summary>
        public static PKCS11ReturnCode onDeleteSmartCardObject(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, uint hObject, ref P11ObjectDetectedResult result)
        {
            PKCS11ReturnCode ckRes = PKCS11ReturnCode.OK;
            result = P11ObjectDetectedResult.CONTINUE;
            try
            {
                if (wrapper == null)
                    throw new PKCS11Exception("wrapper argument is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);
                // The session must be the one the search was started on, since destroys run while
                // the find is still open.
                ckRes = wrapper.C_DestroyObject(session, hObject);
                if ((wrapper.loadedLibrary == "NhsCryptoki.dll") && (ckRes == PKCS11ReturnCode.OBJECT_HANDLE_INVALID))
                {
                    _logger.Warn("Oberthur PKCS#11 Library reproted CKR_OBJECT_HANDLE_INVALID during deletion. Possibly related to destruction of the Key Container before keys were destroyed. This error will be ignored.");
                    ckRes = PKCS11ReturnCode.OK; // Possibly due to Oberthur library destroying objects of a different CKA_ID on the call to C_DestoryObject
                }
            }
            catch (Exception e)
            {
                string errMsg = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    ckRes = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    ckRes = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return (ckRes);
        }

        /// <summary>
        /// Writes the card flags and then its slot details to the console. There is no null check
        /// or catch, so a null card throws to the caller.
        /// </summary>
        public static void dumpP11SupportedCard(ref P11SupportedCard supportedCard)
        {            
            Console.WriteLine("[Supported Card]");
            Console.WriteLine("    Slot Flags:   " + supportedCard.flags.enumerationToString());

            dumpP11SlotDetails(ref supportedCard.slotDetails);
        }

        /// <summary>
        /// Prints the slot flags and ID, then passes the slot and token info structures to the
        /// wrapper's dump helpers. tokenDetails must be non-null.
        /// </summary>
        public static void dumpP11SlotDetails(ref P11SlotDetails slotDetails)
        {
            Console.WriteLine("[Slot Details]");
            Console.WriteLine("    Slot Flags:   " + slotDetails.flags.enumerationToString());
            Console.WriteLine(string.Format("    Slot ID:      {0}", slotDetails.slotID));

            HSPKCS11Wrapper.PKCS11.dump_SLOT_INFO(ref slotDetails.slotInfo);
            HSPKCS11Wrapper.PKCS11.dump_TOKEN_INFO(ref slotDetails.tokenDetails.tokenInfo);
        }
        

        /// <summary>
        /// Prints a container's class, attribute count and attributes. A null container prints
        /// nothing.
        /// </summary>
        public static void dumpP11ObjectContainer(ref PKCS11ObjectContainer obj)
        {
            if (obj == null)
                return;

            List<CK_ATTRIBUTE> attribList =  obj.getAttributes();

            Console.WriteLine("[Object Container]");
            Console.WriteLine(string.Format("Class Type: {0}", obj.getClassType()));
            Console.WriteLine(string.Format("[Attribute Count {0}]", attribList.Count));
            PKCS11.dump_ATTRIBUTES(ref attribList);
        }

        /// <summary>
        /// Dumps each container in list order. A null list throws NullReferenceException to the
        /// caller.
        /// </summary>
        public static void dumpP11ObjectContainers(ref List<PKCS11ObjectContainer> objs)
        {            
            PKCS11ObjectContainer obj = null;
            for(int i = 0; i < objs.Count; i++)
            {
                obj = objs[i];
                dumpP11ObjectContainer(ref obj);
            }
        }

        /// <summary>
        /// Size of the handle buffer for each single C_FindObjects call in this class. It is a
        /// public mutable static, so changing it changes every search. Each search reads one batch
        /// only: with 200 matching objects and a value of 128, the other 72 are never seen.
        /// </summary>
        public static uint MAX_OBJECT_COUNT = 128; // Defines the count used during C_FindObjects() calls
        /// <summary>
        /// Collects containers for objects of the given classes without callbacks.
        /// ALL_CLASS_OBJECTS fills each container with its CKA_CLASS attribute only, while
        /// ALL_CLASS_OBJECTS_AND_ATTRIBUTES reads the whole attribute template. Found containers
        /// are appended to P11Objects, or become P11Objects when it is null. If none are found the
        /// result is OBJECT_NOT_FOUND.
        /// </summary>
        public static PKCS11ReturnCode enumerateCardContent(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint hSession, CK_OBJECT[] searchClasses, P11ENUMERATE flags, ref List<PKCS11ObjectContainer> P11Objects)
        {
            PKCS11ReturnCode    retCode         = PKCS11ReturnCode.OK;
            List<PKCS11ObjectContainer>     pkcs11Objects   = null;

            try
            {
                if (wrapper == null)
                    throw new PKCS11Exception("PKCS11 Wrapper argument is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);

                if (hSession == 0)
                    throw new PKCS11Exception("Session handle is invalid", PKCS11ReturnCode.SESSION_HANDLE_INVALID);

                if (flags == P11ENUMERATE.UNKNOWN)
                    throw new PKCS11Exception("Enumeration option is set to 'UNKNOWN'", PKCS11ReturnCode.OPTION_INVALID);

                // A null class list widens the search to every class the wrapper lists.
                if (searchClasses == null)
                    searchClasses = PKCS11.getAllClassObjects();

                // This is a bitwise test, so a value with both bits takes the ALL_CLASS_OBJECTS
                // branch. A value with neither bit leaves retCode OK and no objects, which ends as
                // OBJECT_NOT_FOUND.
                if((flags & P11ENUMERATE.ALL_CLASS_OBJECTS ) == P11ENUMERATE.ALL_CLASS_OBJECTS)
                {
                    retCode = getClassObjects(wrapper, hSession, searchClasses, ref pkcs11Objects);
                }
                else if ((flags & P11ENUMERATE.ALL_CLASS_OBJECTS_AND_ATTRIBUTES) == P11ENUMERATE.ALL_CLASS_OBJECTS_AND_ATTRIBUTES)
                {
                    retCode = getClassObjectsAndAttributes(wrapper, hSession, searchClasses, ref pkcs11Objects);
                }

                // An empty token, reported by the builders as KEY_NOT_EXIST, ends up here. It is
                // returned as that code with an error log, while the callback overload only warns.
                if (retCode != PKCS11ReturnCode.OK)
                {
                    if (pkcs11Objects != null)
                        destroyPKCS11ObjectContainers(ref pkcs11Objects);

                    pkcs11Objects = null;
                    throw new PKCS11Exception("Failed to obtain class objects and attributes.", retCode);
                }

                if (pkcs11Objects != null)
                {
                    // On success the caller's list takes over the containers. On failure they are
                    // cleared here and never reach it.
                    if (P11Objects == null)
                        P11Objects = pkcs11Objects;
                    else
                        P11Objects.AddRange(pkcs11Objects);
                }
                else
                    retCode = PKCS11ReturnCode.OBJECT_NOT_FOUND;
            }
            catch (Exception e)
            {
                string errMsg = null;

                if (pkcs11Objects != null)
                    destroyPKCS11ObjectContainers(ref pkcs11Objects);
                
                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retCode = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return (retCode);
        }


        /// <summary>
        /// Callback form of the class search: after collecting containers it calls
        /// onDetectedClassObject for each one in order. A container the callback marks as used is
        /// kept, and is appended to P11Objects only when the whole run ends OK; the callback may
        /// also stop the search. An empty token, reported as KEY_NOT_EXIST, only logs a warning and
        /// returns that code.
        /// </summary>
        public static PKCS11ReturnCode enumerateCardContent(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint hSession, CK_OBJECT[] searchClasses, P11ENUMERATE flags, onObjectDetectedExDelegate onDetectedClassObject, ref List<PKCS11ObjectContainer> P11Objects)
        {
            PKCS11ReturnCode    retCode             = PKCS11ReturnCode.OK;
            List<PKCS11ObjectContainer>     pkcs11Objects       = null;
            List<PKCS11ObjectContainer>     tmpP11Objects       = null;

            try
            {
                if (wrapper == null)
                    throw new PKCS11Exception("PKCS11 Wrapper argument is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);

                if (hSession == 0)
                    throw new PKCS11Exception("Session handle is invalid", PKCS11ReturnCode.SESSION_HANDLE_INVALID);

                if (flags == P11ENUMERATE.UNKNOWN)
                    throw new PKCS11Exception("Enumeration option is set to 'UNKNOWN'", PKCS11ReturnCode.OPTION_INVALID);

                // The callback is required here, unlike in the list-only overload above.
                if (onDetectedClassObject == null)
                    throw new PKCS11Exception("onDetected delegate is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);

                if (searchClasses == null)
                    searchClasses = PKCS11.getAllClassObjects();

                if ((flags & P11ENUMERATE.ALL_CLASS_OBJECTS) == P11ENUMERATE.ALL_CLASS_OBJECTS)
                {
                    retCode = getClassObjects(wrapper, hSession, searchClasses, ref pkcs11Objects);
                }
                else if ((flags & P11ENUMERATE.ALL_CLASS_OBJECTS_AND_ATTRIBUTES) == P11ENUMERATE.ALL_CLASS_OBJECTS_AND_ATTRIBUTES)
                {
                    retCode = getClassObjectsAndAttributes(wrapper, hSession, searchClasses, ref pkcs11Objects);
                }

                if (retCode != PKCS11ReturnCode.OK)
                {
                    if (pkcs11Objects != null)
                        destroyPKCS11ObjectContainers(ref pkcs11Objects);

                    pkcs11Objects = null;

                    // KEY_NOT_EXIST is the builders' code for a search that found no objects at
                    // all.
                    if (retCode != PKCS11ReturnCode.KEY_NOT_EXIST)
                        throw new PKCS11Exception("Failed to obtain class objects and attributes.", retCode);
                    else
                        NLog.LogManager.GetCurrentClassLogger()?.Warn("Smart card is empty");
                }
                else if (pkcs11Objects != null)
                {
                    PKCS11ObjectContainer p11Obj            = null;
                    bool                  p11ObjUsed        = false;
                    P11ObjectDetectedResult p11ObjDetRes    = P11ObjectDetectedResult.CONTINUE;

                    for (int index = 0; index < pkcs11Objects.Count; index++)
                    {
                        // Resetting the per-object state means a used flag or stop request from
                        // one callback cannot carry over to the next object.
                        p11Obj      = null;
                        p11ObjUsed  = false;

                        p11Obj      = pkcs11Objects[index];
                        p11ObjDetRes = P11ObjectDetectedResult.CONTINUE;

                        // The callback receives the container by reference and may replace it. The
                        // value kept is the one after the call.
                        retCode = onDetectedClassObject(wrapper, tokenDetails, hSession, ref p11Obj, ref p11ObjUsed, ref p11ObjDetRes);

                        // CANCEL and OBJECT_NOT_FOUND let the loop go on, but the last callback's
                        // code becomes the method's result. Any result other than OK keeps the
                        // used containers out of P11Objects. Example: with two objects where the
                        // first returns OK and is marked used and the second returns CANCEL, the
                        // result is CANCEL and P11Objects gets nothing.
                        if ((retCode != PKCS11ReturnCode.OK) && (retCode != PKCS11ReturnCode.CANCEL) && (retCode != PKCS11ReturnCode.OBJECT_NOT_FOUND))
                            throw new PKCS11Exception("Failed to process onDetected event", retCode);


                        if (p11ObjUsed == true) // Object structure is in use so do not destroy just yet
                        {
                            if (tmpP11Objects == null)
                                tmpP11Objects = new List<PKCS11ObjectContainer>();

                            tmpP11Objects.Add(p11Obj);
                        }

                        // Any request other than CONTINUE ends the loop. END_SEARCH_FAIL only adds
                        // an error log on top.
                        if (p11ObjDetRes !=  P11ObjectDetectedResult.CONTINUE) // End Search Requested
                        {
                            if (p11ObjDetRes == P11ObjectDetectedResult.END_SEARCH_FAIL)
                            {
                                _logger.Error("Failed to process onDetected event. Terminating search process.");
                                break;
                            }
                            else if (p11ObjDetRes == P11ObjectDetectedResult.END_SEARCH_OK)
                                break;

                            break;
                        }
                    }

                    // Containers that were not marked used are not added to P11Objects.
                    if ((retCode == PKCS11ReturnCode.OK) && (tmpP11Objects != null))
                    {
                        if (P11Objects == null)
                            P11Objects = new List<PKCS11ObjectContainer>();

                        P11Objects.AddRange(tmpP11Objects);
                    }
                }
                else
                {
                    // The builder returned OK but produced no list, so the method reports
                    // OBJECT_NOT_FOUND.
                    retCode = PKCS11ReturnCode.OBJECT_NOT_FOUND;
                }                
            }
            catch (Exception e)
            {
                string errMsg = null;

                // On an exception the whole collected list is cleared, including containers a
                // callback had marked used.
                if (pkcs11Objects != null)
                    destroyPKCS11ObjectContainers(ref pkcs11Objects);
                
                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retCode = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return (retCode);
        }

        /// <summary>
        /// Handle-level search. It starts a find with the given template, reads one batch of up to
        /// MAX_OBJECT_COUNT handles and calls onObjectDetected for each. C_FindObjectsFinal runs in
        /// finally whenever the init succeeded, and a failure from it replaces the result.
        /// </summary>
        public static PKCS11ReturnCode enumerateCardContent(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, CK_ATTRIBUTE[] pTemplate, uint ulCount, onObjectDetectedDelegate onObjectDetected)
        {
            PKCS11ReturnCode    retCode         = PKCS11ReturnCode.OK;
            uint[]              objectHandle    = null;
            uint                objectCount     = 0;
            bool                isInitialized   = false;

            try
            {
                if (wrapper == null)
                    throw new PKCS11Exception("wrapper argument is invalid.", PKCS11ReturnCode.ARGUMENTS_BAD);

                if (session == 0)
                    throw new PKCS11Exception("Session handle is invalid", PKCS11ReturnCode.SESSION_HANDLE_INVALID);

                // A non-null template with ulCount 0 is allowed and searches as if empty; ulCount
                // is not compared with the template length.
                if (pTemplate == null && ulCount > 0)
                    throw new PKCS11Exception("Attribute count is greater than 0 but Attribute Template is null", PKCS11ReturnCode.ARGUMENTS_BAD);


                if (onObjectDetected == null)
                    throw new PKCS11Exception("onDetected callback delegate is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);



                retCode = wrapper.C_FindObjectsInit(session, pTemplate, ulCount);
                if (retCode != PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("Call to C_FindObjectsInit failed.", retCode);

                // From here on the finally block must close the find, whatever happens next.
                isInitialized = true;


                objectHandle = new uint[MAX_OBJECT_COUNT];

                // Only one call is made, so at most MAX_OBJECT_COUNT handles are seen.
                retCode = wrapper.C_FindObjects(session, objectHandle, MAX_OBJECT_COUNT, ref objectCount);
                if (retCode != PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("Call to C_FindObjects failed.", retCode);

                // With no matches the callback never runs and the result is OK, not
                // OBJECT_NOT_FOUND.
                if(objectCount > 0)
                {
                    // The buffer is trimmed to the returned count so the loop visits only filled
                    // entries.
                    Array.Resize(ref objectHandle, (int)objectCount);

                    foreach(uint item in objectHandle)
                    {
                        if(onObjectDetected != null)
                        {
                            P11ObjectDetectedResult res = P11ObjectDetectedResult.CONTINUE;

                            retCode = onObjectDetected(wrapper, tokenDetails, session, item, ref res);

                            // The same three codes are tolerated as in the class-based search. Any
                            // other code stops the search and is returned.
                            if ((retCode != PKCS11ReturnCode.OK) && (retCode != PKCS11ReturnCode.CANCEL) && (retCode != PKCS11ReturnCode.OBJECT_NOT_FOUND))
                                throw new PKCS11Exception("Failed to process onDetected event", retCode);

                            if(res !=  P11ObjectDetectedResult.CONTINUE) // End Search Requested
                            {
                                if (res == P11ObjectDetectedResult.END_SEARCH_FAIL)
                                {
                                    _logger.Error("Failed to process onDetected event. Terminating search process.");
                                    break;
                                }
                                else if (res == P11ObjectDetectedResult.END_SEARCH_OK)
                                    break;

                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                string errMsg = null;
                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retCode = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }
            finally
            {
                if (isInitialized == true && wrapper != null)
                {
                    // Runs after every successful init, so the find is closed even when a callback
                    // throws.
                    PKCS11ReturnCode finRes = wrapper.C_FindObjectsFinal(session);
                    if (finRes != PKCS11ReturnCode.OK)
                        retCode = finRes;
                }
            }

            return (retCode);
        }

        /// <summary>
        /// Generates an RSA key pair on the token with CKM_RSA_PKCS_KEY_PAIR_GEN, building the
        /// public and private templates from RSAKeyPairArgs through the two attribute classes. The
        /// handles come back in pPublicKey and pPrivateKey and are reset to 0 on any failure. The
        /// template objects are uninitialised on both paths.
        /// </summary>
        public static PKCS11ReturnCode createRSAKeyPair(PKCS11Wrapper wrapper, uint session, ref PKCS11RSAKeyPairArgs RSAKeyPairArgs, ref uint pPublicKey, ref uint pPrivateKey)
        {
            PKCS11ReturnCode            retCode = PKCS11ReturnCode.OK;
            CK_ATTRIBUTE[]              pubTemplate = null;
            CK_ATTRIBUTE[]              privTemplate = null;
            PKCS11RSAPublicKeyAttributes pubKey = null;
            PKCS11RSAPrivateKeyAttributes privKey = null;
            pPublicKey = 0;
            pPrivateKey = 0;

            // These checks return before the try, so nothing is logged for them. A zero key size
            // returns KEY_SIZE_RANGE.
            if (wrapper == null)
                return (PKCS11ReturnCode.ARGUMENTS_BAD);

            if (RSAKeyPairArgs.keySize == 0)
                return (PKCS11ReturnCode.KEY_SIZE_RANGE);

            try
            {
                CK_MECHANISM mechanism;

                // This mechanism takes no parameter, so the pointer is null and the length is
                // zero.
                mechanism.mechanism = CK_MECHANISM_TYPE.CKM_RSA_PKCS_KEY_PAIR_GEN;
                mechanism.pParameter = IntPtr.Zero;
                mechanism.ulParameterLen = 0;

                pubKey = new PKCS11RSAPublicKeyAttributes();
                pubKey.initializeKeyAttributes(ref RSAKeyPairArgs);

                privKey = new PKCS11RSAPrivateKeyAttributes();
                privKey.initializeKeyAttributes(ref RSAKeyPairArgs);


                // The templates are read after initialisation. uninitializeKeyAttributes is called
                // only after C_GenerateKeyPair has used them.
                pubTemplate = pubKey.getAttributes;
                privTemplate = privKey.getAttributes;


                // The token writes the new handles into the ref parameters. Template lengths come
                // from the arrays themselves.
                retCode = wrapper.C_GenerateKeyPair(session, ref mechanism, pubTemplate, (uint)pubTemplate.Length, privTemplate, (uint)privTemplate.Length, ref pPublicKey, ref pPrivateKey);
                if (retCode != PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("C_GenerateKeyPair Failed", retCode);

                pubKey.uninitializeKeyAttributes();
                privKey.uninitializeKeyAttributes();
            }

            catch (Exception e)
            {
                string errMsg = null;

                // Both handles are zeroed on failure, so a caller never gets a handle from a
                // failed generation.
                pPublicKey = 0;
                pPrivateKey = 0;

                if (pubKey != null)
                    pubKey.uninitializeKeyAttributes();

                if (privKey != null)
                    privKey.uninitializeKeyAttributes();

                if (retCode == PKCS11ReturnCode.OK)
                    retCode = PKCS11ReturnCode.EXCEPTION_OCCURRED;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retCode = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return (retCode);
        }

        /// <summary>
        /// Same generation as the first createRSAKeyPair, followed by reading back the new public
        /// key's modulus and exponent and DER-encoding them into pASN1PublicKey. A failed
        /// C_GenerateKeyPair returns its code without an exception and without resetting the handle
        /// arguments.
        /// </summary>
        public static PKCS11ReturnCode createRSAKeyPair(PKCS11Wrapper wrapper, uint session, ref PKCS11RSAKeyPairArgs RSAKeyPairArgs, ref uint pPublicKey, ref uint pPrivateKey, out byte[] pASN1PublicKey)
        {
            PKCS11ReturnCode            retCode         = HSPKCS11Wrapper.PKCS11ReturnCode.OK;
            CK_ATTRIBUTE[]              pubTemplate     = null;
            CK_ATTRIBUTE[]              privTemplate    = null;
            CK_ATTRIBUTE[]              retPubKey       = null;
            PKCS11RSAPublicKeyAttributes    pubKey      = null;
            PKCS11RSAPrivateKeyAttributes   privKey     = null;
            pASN1PublicKey              = null;

            if (wrapper == null)
                return (HSPKCS11Wrapper.PKCS11ReturnCode.ARGUMENTS_BAD);

            if (RSAKeyPairArgs.keySize == 0)
                return (HSPKCS11Wrapper.PKCS11ReturnCode.KEY_SIZE_RANGE);

            try
            {
                CK_MECHANISM mechanism;

                mechanism.mechanism         = CK_MECHANISM_TYPE.CKM_RSA_PKCS_KEY_PAIR_GEN;
                mechanism.pParameter        = IntPtr.Zero;
                mechanism.ulParameterLen    = 0;

                pubKey = new PKCS11RSAPublicKeyAttributes();
                pubKey.initializeKeyAttributes(ref RSAKeyPairArgs);

                privKey = new PKCS11RSAPrivateKeyAttributes();
                privKey.initializeKeyAttributes(ref RSAKeyPairArgs);

                pubTemplate =   pubKey.getAttributes;
                privTemplate =  privKey.getAttributes;


                // Unlike the first overload, a failure here is not thrown. The block below is
                // skipped and the code is returned after finally.
                retCode = wrapper.C_GenerateKeyPair(session, ref mechanism, pubTemplate, (uint)pubTemplate.Length, privTemplate, (uint)privTemplate.Length, ref pPublicKey, ref pPrivateKey);

                if(retCode == PKCS11ReturnCode.OK)
                {
                    int modulusIndex  = -1;
                    int exponentIndex = -1;

                    // A fresh attribute template from PKCS11CKAUtils. It is destroyed in finally
                    // on every path.
                    retPubKey = PKCS11CKAUtils.createPublicKeyAttributesTemplate();

                    retCode   = PKCS11CKAUtils.getObjectAttributeValues(wrapper, session, pPublicKey, retPubKey);
                    if(retCode != PKCS11ReturnCode.OK)
                        throw new PKCS11Exception("Failed to obtain Public Key Attribute Values.", retCode);

                    // Positions are found by type, so the template's order does not matter. If a
                    // type appears twice, the last one wins.
                    for (int i = 0; i < retPubKey.Length; i++)
                    {
                        if (retPubKey[i].type == CK_ATTRIBUTE_TYPE.CKA_MODULUS)
                            modulusIndex = i;

                        if (retPubKey[i].type == CK_ATTRIBUTE_TYPE.CKA_PUBLIC_EXPONENT)
                            exponentIndex = i;
                    }

                    if (modulusIndex == -1)
                        throw new PKCS11Exception("Failed to find Attribute Type of CKA_MODULUS", PKCS11ReturnCode.ATTRIBUTE_VALUE_INVALID);

                    if (exponentIndex == -1)
                        throw new PKCS11Exception("Failed to find Attribute Type of CKA_PUBLIC_EXPONENT", PKCS11ReturnCode.ATTRIBUTE_VALUE_INVALID);


                    // The modulus and exponent are read from their buffers here, before finally
                    // destroys the template that owns them.
                    retCode = createASN1DERPublicKey(retPubKey[modulusIndex], retPubKey[exponentIndex], out pASN1PublicKey);
                    if (retCode != PKCS11ReturnCode.OK)                    
                        throw new PKCS11Exception("Failed to create ASN1 Public Key representation", retCode);
                    
                    
                }
            }
            catch (Exception e)
            {
                String errMsg = null;
                pASN1PublicKey = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retCode = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }
            finally
            {
                if(retPubKey != null)
                    PKCS11CKAUtils.destroyAttributes(ref retPubKey);

                if (pubKey != null)
                    pubKey.uninitializeKeyAttributes();

                if (privKey != null)
                    privKey.uninitializeKeyAttributes();
            }

            return (retCode);
        }

        /// <summary>
        /// Builds a seven-entry template for a token RSA public key. Token, modifiable, encrypt and
        /// verify are set true, followed by key type, modulus bits from keyPairSize and a fixed
        /// default exponent, in that order. Any UNKNOWN detail is rejected. On failure the partly
        /// built array is destroyed and outPublicKeyTemplate is null.
        /// </summary>
        public static PKCS11ReturnCode createRSAPublicKeyTemplate(P11ContentEntryKeyDetails keyPairDetails, out CK_ATTRIBUTE?[] outPublicKeyTemplate)
        {
            PKCS11ReturnCode retCode = PKCS11ReturnCode.OK;
            bool enable = true;

            // Fixed three-byte public exponent, used for every key built from this template.
            byte[] exponentDefault = new byte[] { 0x01, 0x00, 0x01 };

            CK_ATTRIBUTE?           tmpAttrib  = null;            
            CK_ATTRIBUTE?[]         attribTemp = null;

            outPublicKeyTemplate = null;

            try
            {

                if (keyPairDetails.keyPairType == P11KeyPairType.UNKNOWN || keyPairDetails.keyPairSize == P11KeyPairSize.UNKNOWN || keyPairDetails.P11KeyType == P11KeyType.UNKNOWN)
                    throw new PKCS11Exception("One or more Key Pair Details are invalid", PKCS11ReturnCode.ARGUMENTS_BAD);


                // Slots are filled in index order, so after a failure only the earlier slots hold
                // attributes when destroyAttributes runs.
                attribTemp = new CK_ATTRIBUTE?[7];

                retCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_TOKEN, enable, out tmpAttrib);
                if (retCode != PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("Failed to create CKA_TOKEN attribute", retCode);

                attribTemp[0] = tmpAttrib;
                tmpAttrib     = null;

                retCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_MODIFIABLE, enable, out tmpAttrib);
                if (retCode != PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("Failed to create CKA_MODIFIABLE attribute", retCode);


                attribTemp[1]   = tmpAttrib;
                tmpAttrib       = null;

                retCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_ENCRYPT, enable, out tmpAttrib);
                if (retCode != PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("Failed to create CKA_ENCRYPT attribute", retCode);

                attribTemp[2]   = tmpAttrib;
                tmpAttrib       = null;


                retCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_VERIFY, enable, out tmpAttrib);
                if (retCode != PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("Failed to create CKA_VERIFY attribute", retCode);

                attribTemp[3]   = tmpAttrib;
                tmpAttrib       = null;


                // The enum value of P11KeyType is what the token receives as CKA_KEY_TYPE.
                retCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_KEY_TYPE, (uint)keyPairDetails.P11KeyType, out tmpAttrib);
                if (retCode != PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("Failed to create CKA_KEY_TYPE attribute", retCode);

                attribTemp[4]   = tmpAttrib;
                tmpAttrib = null;


                // The enum value itself is sent as the modulus length, so each P11KeyPairSize
                // member's number is what the token gets as the bit count.
                retCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_MODULUS_BITS, (uint)keyPairDetails.keyPairSize, out tmpAttrib);
                if (retCode != PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("Failed to create CKA_MODULUS_BITS attribute", retCode);


                attribTemp[5] = tmpAttrib;
                tmpAttrib = null;

                retCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_PUBLIC_EXPONENT, exponentDefault, out tmpAttrib);
                if (retCode != PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("Failed to create CKA_PUBLIC_EXPONENT attribute", retCode);

                attribTemp[6] = tmpAttrib;
                tmpAttrib = null;


                // Handed out only when all seven slots are filled.
                outPublicKeyTemplate = attribTemp;
            }
            catch (Exception e)
            {
                string errMsg = null;

                outPublicKeyTemplate = null;

                if(attribTemp != null)
                    PKCS11CKAUtils.destroyAttributes(ref attribTemp);

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retCode = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return (retCode);
        }

        /// <summary>
        /// Builds the five-slot private-key template. Token and private are set true, decrypt and
        /// sign are chosen by key pair type, and key type comes last. AUTHENTICATION sets both
        /// decrypt and sign true. SIGNATURE sets sign true and decrypt explicitly false.
        /// </summary>
        public static PKCS11ReturnCode createRSAPrivateKeyTemplate(P11ContentEntryKeyDetails keyPairDetails, out CK_ATTRIBUTE?[] outPrivateTemplate)
        {
            PKCS11ReturnCode retCode = PKCS11ReturnCode.OK;
            bool enable = true;
            bool disable = false;

            CK_ATTRIBUTE? tmpAttrib = null;
            CK_ATTRIBUTE?[] attribTemp = null;

            outPrivateTemplate = null;
            try
            {
                if (keyPairDetails.keyPairType == P11KeyPairType.UNKNOWN || keyPairDetails.keyPairSize == P11KeyPairSize.UNKNOWN || keyPairDetails.P11KeyType == P11KeyType.UNKNOWN)
                    throw new PKCS11Exception("One or more Key Pair Details are invalid", PKCS11ReturnCode.ARGUMENTS_BAD);


                attribTemp = new CK_ATTRIBUTE?[5];
                retCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_TOKEN, enable, out tmpAttrib);
                if (retCode != PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("Failed to create CKA_TOKEN attribute", retCode);

                attribTemp[0] = tmpAttrib;
                tmpAttrib = null;


                retCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_PRIVATE, enable, out tmpAttrib);
                if (retCode != PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("Failed to create CKA_MODIFIABLE attribute", retCode);

                attribTemp[1] = tmpAttrib;
                tmpAttrib = null;


                // For any other key pair type, slots 2 and 3 stay null while the array still has
                // five entries.
                if (keyPairDetails.keyPairType == P11KeyPairType.AUTHENTICATION)
                {
                    retCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_DECRYPT, enable, out tmpAttrib);
                    if (retCode != PKCS11ReturnCode.OK)
                        throw new PKCS11Exception("Failed to create CKA_DECRYPT attribute", retCode);

                    attribTemp[2] = tmpAttrib;
                    tmpAttrib = null;

                    retCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_SIGN, enable, out tmpAttrib);
                    if (retCode != PKCS11ReturnCode.OK)
                        throw new PKCS11Exception("Failed to create CKA_SIGN attribute", retCode);

                    attribTemp[3] = tmpAttrib;
                    tmpAttrib = null;
                }
                else if (keyPairDetails.keyPairType == P11KeyPairType.SIGNATURE)
                {
                    // The false value is written into the template, so the token is told not to
                    // allow decryption rather than left to its default.
                    retCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_DECRYPT, disable, out tmpAttrib);
                    if (retCode != PKCS11ReturnCode.OK)
                        throw new PKCS11Exception("Failed to create CKA_DECRYPT attribute", retCode);

                    attribTemp[2] = tmpAttrib;
                    tmpAttrib = null;

                    retCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_SIGN, enable, out tmpAttrib);
                    if (retCode != PKCS11ReturnCode.OK)
                        throw new PKCS11Exception("Failed to create CKA_SIGN attribute", retCode);

                    attribTemp[3] = tmpAttrib;
                    tmpAttrib = null;

                }

                retCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_KEY_TYPE, (uint)keyPairDetails.P11KeyType, out tmpAttrib);
                if (retCode != PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("Failed to create CKA_KEY_TYPE attribute", retCode);

                attribTemp[4] = tmpAttrib;
                tmpAttrib = null;

                // Handed out only after the key-type slot is filled; a failure before that returns
                // null.
                outPrivateTemplate = attribTemp;
            }
            catch (Exception e)
            {
                string errMsg = null;

                outPrivateTemplate = null;

                if (attribTemp != null)
                    PKCS11CKAUtils.destroyAttributes(ref attribTemp);

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retCode = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return (retCode);
        }

        /// <summary>
        /// Builds a three-entry template holding CKA_MODULUS, CKA_PUBLIC_EXPONENT and CKA_ID, in
        /// that order, each created without a value.
        /// </summary>
        public static PKCS11ReturnCode createRSAPublicKeyAttributesTemplate(out CK_ATTRIBUTE?[] outKeyAttribs)
        {
            PKCS11ReturnCode retCode = PKCS11ReturnCode.OK;

            CK_ATTRIBUTE? attribVal = null;

            outKeyAttribs = null;
            try
            {
                CK_ATTRIBUTE?[] keyAttribs = new CK_ATTRIBUTE?[3];

                retCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_MODULUS, out attribVal);
                if (retCode != PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("Failed to create CKA_TOKEN attribute", retCode);

                keyAttribs[0] = attribVal;
                attribVal = null;



                retCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_PUBLIC_EXPONENT, out attribVal);
                if (retCode != PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("Failed to create CKA_TOKEN attribute", retCode);

                keyAttribs[1] = attribVal;
                attribVal = null;


                retCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_ID, out attribVal);
                if (retCode != PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("Failed to create CKA_TOKEN attribute", retCode);

                keyAttribs[2] = attribVal;
                attribVal = null;

                outKeyAttribs = keyAttribs;
            }
            catch (Exception e)
            {
                string errMsg = null;

                outKeyAttribs = null;
                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retCode = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return (retCode);
        }

        /// <summary>
        /// Checked wrapper over buildPKCS11ClassObjects. Any non-OK result, including KEY_NOT_EXIST
        /// for an empty token, is rethrown internally, logged as an error and returned.
        /// </summary>
        public static PKCS11ReturnCode getClassObjects(PKCS11Wrapper wrapper, uint session, CK_OBJECT[] searchClasses, ref List<PKCS11ObjectContainer> P11Objects)
        {
            PKCS11ReturnCode retCode = HSPKCS11Wrapper.PKCS11ReturnCode.OK;

            try
            {
                if (wrapper == null)
                    throw new PKCS11Exception("PKCS11 Wrapper argument is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);

                if (session == 0)
                    throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.SESSION_HANDLE_INVALID);

                retCode = buildPKCS11ClassObjects(wrapper, session, searchClasses, ref P11Objects);
                if (retCode != PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("Call to buildPKCS11ClassObjects failed", retCode);
            }
            catch (Exception e)
            {
                string errMsg = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retCode = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return (retCode);
        }


        /// <summary>
        /// Finds up to MAX_OBJECT_COUNT objects with an empty template and keeps those whose
        /// CKA_CLASS matches searchClasses, or all of them when searchClasses is null. Each kept
        /// container holds only its CKA_CLASS attribute. The attribute is fetched in two calls:
        /// C_GetAttributeValue with a null buffer for the length, then again into a buffer of that
        /// size. Kept containers are appended to P11Objects, and zero objects returns
        /// KEY_NOT_EXIST.
        /// </summary>
        public static PKCS11ReturnCode buildPKCS11ClassObjects(PKCS11Wrapper wrapper, uint hSession, CK_OBJECT[] searchClasses, ref List<PKCS11ObjectContainer> P11Objects)
        {
            PKCS11ReturnCode            retCode     = PKCS11ReturnCode.OK;
            bool                        addObj      = false;
            PKCS11ObjectContainer       p11Object   = null;
            uint[]                      objHandles  = null;
            uint                        objCount    = 0;
            bool                        isFindObjectsInitialized = false;

            try
            {
                if (wrapper == null)
                    throw new PKCS11Exception("PKCS11 Wrapper arguments is null", PKCS11ReturnCode.ARGUMENTS_BAD);

                if (hSession == 0)
                    throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.SESSION_HANDLE_INVALID);



                //Step 1) Determine Class Handles
                retCode = wrapper.C_FindObjectsInit(hSession, null, 0);
                if (retCode != PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("Call to C_FindObjectsInit failed", retCode);

                isFindObjectsInitialized = true;

                // One batch only; objects beyond MAX_OBJECT_COUNT are not returned.
                objHandles = new uint[MAX_OBJECT_COUNT];

                retCode = wrapper.C_FindObjects(hSession, objHandles, MAX_OBJECT_COUNT, ref objCount);
                if ((retCode != PKCS11ReturnCode.OK) || (objCount == 0))
                {
                    // An empty result is not raised as an exception here. KEY_NOT_EXIST is
                    // returned after finally closes the find.
                    if ((retCode == PKCS11ReturnCode.OK) && (objCount == 0))
                        retCode = HSPKCS11Wrapper.PKCS11ReturnCode.KEY_NOT_EXIST;
                    else
                        throw new PKCS11Exception("Call to C_FindObjects failed", retCode);
                }

                if ((objCount > 0) && (retCode != PKCS11ReturnCode.KEY_NOT_EXIST))
                {
                    Array.Resize(ref objHandles, (int)objCount);
                    CK_ATTRIBUTE[] attribArray = null;
                    foreach (uint handle in objHandles)
                    {
                        addObj = false;

                        // Without a filter the container is created before its class is read. An
                        // object whose CKA_CLASS reports zero length is therefore still kept, with
                        // no attributes.
                        if (searchClasses == null)
                            p11Object = new PKCS11ObjectContainer(handle);

                        // A fresh one-entry template for each handle, so the length written by the
                        // previous handle's query never carries over.
                        attribArray = new CK_ATTRIBUTE[1] { new CK_ATTRIBUTE {type = CK_ATTRIBUTE_TYPE.CKA_CLASS, pValue = IntPtr.Zero, ulValueLen = 0 } };

                        // If this length query fails for any handle, the whole build stops.
                        // Containers already added to P11Objects stay there.
                        retCode = wrapper.C_GetAttributeValue(hSession, handle, attribArray, 1);
                        if (retCode == PKCS11ReturnCode.OK)
                        {
                            if(attribArray[0].ulValueLen > 0)
                            {
                                // The buffer is sized exactly to the reported length before the
                                // second fetch.
                                attribArray[0].pValue = HSUtils.UnmanagedMemoryUtils.AllocateMemory((int)attribArray[0].ulValueLen);

                                retCode = wrapper.C_GetAttributeValue(hSession, handle, attribArray, 1);
                                if (retCode == PKCS11ReturnCode.OK)
                                {
                                    if (searchClasses != null)
                                    {
                                        if ((attribArray[0].type == CK_ATTRIBUTE_TYPE.CKA_CLASS) && (attribArray[0].pValue != IntPtr.Zero))
                                        {
                                            for (int j = 0; j < searchClasses.Length; j++)
                                            {
                                                // The class value is read from the buffer as a
                                                // native-order 32-bit integer, so a CKA_CLASS
                                                // shorter than four bytes makes BitConverter throw
                                                // and the build return EXCEPTION_OCCURRED. Example:
                                                // with searchClasses {CKO_CERTIFICATE,
                                                // CKO_PRIVATE_KEY}, a private-key object matches on
                                                // the second entry and is kept.
                                                if ((uint)searchClasses[j] == BitConverter.ToUInt32(ConversionUtilities.IntPtrToByteArray(attribArray[0].pValue, (int)attribArray[0].ulValueLen), 0))
                                                {
                                                    p11Object = new PKCS11ObjectContainer(handle);

                                                    addObj = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    else
                                        addObj = true;


                                    // A failure to add the attribute is only logged and the
                                    // container is still kept. If that was the last handle, the
                                    // code becomes the method's result.
                                    if (addObj && (p11Object != null))
                                    {
                                        retCode = p11Object.addCK_ATTRIBUTE(ref attribArray[0]);
                                        if (retCode != PKCS11ReturnCode.OK)
                                            NLog.LogManager.GetCurrentClassLogger()?.Error("Failed to add CK_ATTRIBUTE to P11 Object. Error Code: " + PKCS11.ErrorString(retCode));
                                    }
                                }                                

                                // The fetch buffer is released right after addCK_ATTRIBUTE
                                // returns, whether or not the second fetch succeeded.
                                HSUtils.UnmanagedMemoryUtils.FreeMemory(ref attribArray[0].pValue);
                                attribArray[0].pValue = IntPtr.Zero;
                                attribArray[0].ulValueLen = 0;
                            }
                        }
                        else
                            throw new PKCS11Exception("C_GetAttributeValue failed.", retCode);

                        // With a filter, a non-matching object never gets a container, so nothing
                        // is added for it.
                        if (p11Object != null)
                        {   
                            if (P11Objects == null)
                                P11Objects = new List<PKCS11ObjectContainer>();

                            // Containers go directly into the caller's list as they are found, so
                            // a later failure leaves the earlier ones in it.
                            P11Objects.Add(p11Object);

                            p11Object = null;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                string errMsg = null;
                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retCode = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }
            finally
            {
                if (isFindObjectsInitialized && wrapper != null)
                {
                    // A failed C_FindObjectsFinal is only logged and does not change the method's
                    // result.
                    if (wrapper.C_FindObjectsFinal(hSession) != PKCS11ReturnCode.OK)
                        NLog.LogManager.GetCurrentClassLogger()?.Error("Call to C_FindObjectsFinal failed. Error Code - " + PKCS11.ErrorString( retCode));
                    else
                        isFindObjectsInitialized = false;                    
                }                
            }

            return (retCode);
        }

        /// <summary>
        /// Full-attribute counterpart of buildPKCS11ClassObjects. For each of up to
        /// MAX_OBJECT_COUNT objects it walks the template from createAllAttributesTemplate in
        /// order. Each attribute is fetched in two calls and added to the object's container. With
        /// searchClasses, an object is kept only if its CKA_CLASS matches and is the first
        /// attribute fetched with a non-zero length. Containers reach P11Objects only when the
        /// whole run ends OK.
        /// </summary>
        public static PKCS11ReturnCode buildObjectContainers(PKCS11Wrapper wrapper, uint hSession, CK_OBJECT[] searchClasses, ref List<PKCS11ObjectContainer> P11Objects)
        {
            PKCS11ReturnCode                retCode                 = PKCS11ReturnCode.OK;
            bool                            addObj                  = false;
            PKCS11ObjectContainer           p11Object               = null;
            CK_ATTRIBUTE[]                  attribArray                  = null;
            // Template elements are value types, so each one is copied into attribArray below and
            // the template itself is never written.
            CK_ATTRIBUTE[]                  attribTemplateInitial   = PKCS11CKAUtils.createAllAttributesTemplate();

            List<PKCS11ObjectContainer>     rtnObjects  = null;
            uint[]                          objHandles  = null;
            uint                            objCount    = 0;
            bool                            isFindObjectsInitialized = false;

            try
            {
                // This early return still passes through finally, which closes nothing because the
                // find was not started.
                if (wrapper == null || hSession == 0)
                    return (PKCS11ReturnCode.ARGUMENTS_BAD);


                //Step 1) Determine Objects
                retCode = wrapper.C_FindObjectsInit(hSession, null, 0);
                if (retCode != PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("Call to C_FindObjectsInit failed", retCode);

                isFindObjectsInitialized = true;

                objHandles = new uint[MAX_OBJECT_COUNT];

                retCode = wrapper.C_FindObjects(hSession, objHandles, MAX_OBJECT_COUNT, ref objCount);
                if ((retCode != PKCS11ReturnCode.OK) || (objCount == 0))
                {
                    if((retCode == PKCS11ReturnCode.OK) && (objCount == 0))
                        retCode = HSPKCS11Wrapper.PKCS11ReturnCode.KEY_NOT_EXIST;
                    else
                        throw new PKCS11Exception("Call to C_FindObjects failed", retCode);
                }

                if ((objCount > 0) && (retCode != PKCS11ReturnCode.KEY_NOT_EXIST))
                {
                    Array.Resize(ref objHandles, (int)objCount);
                    foreach (uint handle in objHandles)
                    {
                        addObj = false;

                        if (searchClasses == null)
                            p11Object = new PKCS11ObjectContainer(handle);

                        int index = 0;
                        // Attributes are fetched in template order. With a filter, the first
                        // attribute that returns data decides whether the object is kept, so
                        // CKA_CLASS must come before any other attribute that has a value.
                        for (index = 0; index < attribTemplateInitial.Count(); index++)
                        {
                            attribArray = new CK_ATTRIBUTE[1] { attribTemplateInitial[index] };
                            retCode = wrapper.C_GetAttributeValue(hSession, handle, attribArray, 1);
                            if (retCode == PKCS11ReturnCode.OK)
                            {
                                if(attribArray[0].ulValueLen > 0) // Some smart cards report object attributes that are not compliant with the PKCS#11 spec (e.g. Feitian VSeal - a CKA_CLASS attribute need not always be returned for all obejcts/handles). Handling this particular scenario not implemented
                                {
                                    attribArray[0].pValue = HSUtils.UnmanagedMemoryUtils.AllocateMemory((int)attribArray[0].ulValueLen);

                                    // The second fetch writes the value into the buffer allocated
                                    // for the reported length.
                                    retCode = wrapper.C_GetAttributeValue(hSession, handle, attribArray, 1);
                                    if (retCode == PKCS11ReturnCode.OK)
                                    {
                                        if (searchClasses != null)
                                        {
                                            // If CKA_CLASS does not match, addObj stays false and
                                            // the branch below drops the object.
                                            if ((attribArray[0].type == CK_ATTRIBUTE_TYPE.CKA_CLASS) && (attribArray[0].pValue != IntPtr.Zero))
                                            {
                                                for (int j = 0; j < searchClasses.Count(); j++)
                                                {
                                                    // Compared as a signed 32-bit value read in native
                                                    // byte order; a value shorter than four bytes throws
                                                    // and ends the build as EXCEPTION_OCCURRED.
                                                    if ((int)searchClasses[j] == BitConverter.ToInt32(ConversionUtilities.IntPtrToByteArray(attribArray[0].pValue, (int)attribArray[0].ulValueLen), 0))
                                                    {
                                                        p11Object = new PKCS11ObjectContainer(handle);

                                                        addObj = true;
                                                        break;
                                                    }
                                                }
                                            }

                                            if (addObj) // found a search class entry so continue adding attributes
                                            {
                                                if (p11Object != null) // probably redundant. Ensure that container object is not null
                                                {
                                                    // The result of addCK_ATTRIBUTE is not checked here,
                                                    // unlike in buildPKCS11ClassObjects.
                                                    p11Object.addCK_ATTRIBUTE(ref attribArray[0]);
                                                }
                                            }
                                            else // no search class entry found - filter out current attribute by destructing it
                                            {
                                                if (attribArray[0].pValue != IntPtr.Zero)
                                                    UnmanagedMemoryUtils.FreeMemory(ref attribArray[0].pValue);

                                                attribArray[0].pValue = IntPtr.Zero;
                                                attribArray[0].ulValueLen = 0;
                                                break; // don't search any other attributes in the template - consider this object not suitable - move to the next object
                                            }

                                        }
                                        else
                                        {
                                            // Without a filter every attribute with data is added
                                            // to the container created for the handle above.
                                            if (p11Object != null)
                                                p11Object.addCK_ATTRIBUTE(ref attribArray[0]);
                                        }

                                        // Released after the value was handed to the container.
                                        // Filtered and unfiltered objects are handled the same
                                        // way.
                                        if (attribArray[0].pValue != IntPtr.Zero)
                                            UnmanagedMemoryUtils.FreeMemory(ref attribArray[0].pValue);

                                        attribArray[0].pValue = IntPtr.Zero;
                                        attribArray[0].ulValueLen = 0;
                                    }
                                    else
                                        UnmanagedMemoryUtils.FreeMemory(ref attribArray[0].pValue);
                                }
                            }
                            else
                            {
                                if(retCode == PKCS11ReturnCode.OBJECT_HANDLE_INVALID)
                                    throw new PKCS11Exception("C_GetAttributeValue failed", retCode); // if C_GetAttributeValue fails - this function returns an error for the entire object (no restart capabilities possible within this function call - all data for smart card must be re-created
                                else
                                    retCode = PKCS11ReturnCode.OK;

                            }
                        }

                        // In filter mode, when no attribute matched or none returned data, no
                        // container exists and the object is skipped.
                        if (p11Object != null)
                        {
                            if (rtnObjects == null)
                                rtnObjects = new List<PKCS11ObjectContainer>();

                            rtnObjects.Add(p11Object);

                            p11Object = null;
                        }
                    }
                }

                // retCode is KEY_NOT_EXIST when the token had no objects, and nothing is merged in
                // that case.
                if (retCode == PKCS11ReturnCode.OK)
                {
                    if (rtnObjects != null)
                    {
                        if(P11Objects == null)
                            P11Objects = rtnObjects;
                        else
                        {
                            P11Objects.AddRange(rtnObjects);
                            // Only the temporary list is emptied; the containers now live in
                            // P11Objects.
                            rtnObjects.Clear();
                        }
                    }
                }
                else
                {
                    // On a non-OK result the collected containers are cleared instead of being
                    // handed over.
                    if (rtnObjects != null)
                    {
                        _logger.Error("Destorying temporary objects due to error.");
                        destroyPKCS11ObjectContainers(ref rtnObjects);
                    }
                }
            }
            catch (Exception e)
            {
                string errMsg = null;

                if (rtnObjects != null)
                {
                    destroyPKCS11ObjectContainers(ref rtnObjects);
                }

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retCode = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }
            finally
            {
                if (isFindObjectsInitialized && wrapper != null)
                {
                    if (wrapper.C_FindObjectsFinal(hSession) != PKCS11ReturnCode.OK)
                        NLog.LogManager.GetCurrentClassLogger()?.Error("Call to C_FindObjectsFinal failed. Error Code - " + PKCS11.ErrorString(retCode));
                    else
                        isFindObjectsInitialized = false;                    
                }                
            }

            return (retCode);
        }

        /// <summary>
        /// Clears the attributes of each container, empties the list and sets the caller's
        /// reference to null. A null list returns ARGUMENTS_BAD.
        /// </summary>
        public static PKCS11ReturnCode destroyPKCS11ObjectContainers(ref List<PKCS11ObjectContainer> PKCS11Objects)
        {
            PKCS11ReturnCode retCode = PKCS11ReturnCode.OK;

            try
            {
                if (PKCS11Objects == null)
                    throw new PKCS11Exception("PKCS11Objects list in invalid", PKCS11ReturnCode.ARGUMENTS_BAD);

                for (int i = 0; i < PKCS11Objects.Count(); i++)
                    PKCS11Objects[i].clearAttributes();

                PKCS11Objects.Clear();
                PKCS11Objects = null;
            }
            catch (Exception e)
            {
                string errMsg = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retCode = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return (retCode);
        }


        /// <summary>
        /// Wrapper over buildObjectContainers that lets KEY_NOT_EXIST and OBJECT_NOT_FOUND through
        /// without logging, so callers see the empty-token code unchanged.
        /// </summary>
        public static PKCS11ReturnCode getClassObjectsAndAttributes(PKCS11Wrapper wrapper, uint hSession, CK_OBJECT[] searchClasses, ref List<PKCS11ObjectContainer> P11Objects)
        {
            PKCS11ReturnCode            retCode     = PKCS11ReturnCode.OK;

            try
            {
                if (wrapper == null)
                    throw new PKCS11Exception("PKCS11 Wrapper arguments is null", PKCS11ReturnCode.ARGUMENTS_BAD);

                if (hSession == 0)
                    throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.SESSION_HANDLE_INVALID);


                retCode = buildObjectContainers(wrapper, hSession, searchClasses, ref P11Objects);
                if (retCode != PKCS11ReturnCode.OK && retCode != PKCS11ReturnCode.KEY_NOT_EXIST && retCode != PKCS11ReturnCode.OBJECT_NOT_FOUND) // Soft failure at this point as a zero-length list is sufficient to trigger exception handling further up the call stack at the call site of this function
                    throw new PKCS11Exception("buildObjectContainers failed", retCode);
            }
            catch (Exception e)
            {
                string errMsg = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retCode = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return (retCode);
        }

        /// <summary>
        /// Refreshes the attributes of an existing container. Each template entry is fetched for
        /// the container's handle into a fresh container, and the results are copied to P11Object
        /// according to options. OPTION_EXPECTEDCOUNT copies only when every template entry
        /// produced a value and returns CANCEL otherwise. OPTION_ANYCOUNT copies whatever was
        /// found. Example: with a three-entry template and one unreadable attribute,
        /// OPTION_EXPECTEDCOUNT returns CANCEL and OPTION_ANYCOUNT copies two attributes.
        /// </summary>
        public static PKCS11ReturnCode getObjectAttributesByObjectContainer(PKCS11Wrapper wrapper, uint hSession, CK_ATTRIBUTE[] attribTemplate, P11ATTRIBSRCH options, ref PKCS11ObjectContainer P11Object)
        {
            PKCS11ReturnCode        retCode     = PKCS11ReturnCode.OK;
            CK_ATTRIBUTE[]          attribArray      = null;
            PKCS11ObjectContainer   out_Obj     = null;
            List<CK_ATTRIBUTE>      tmpAttrList = null;

            try
            {
                //Arguments

                if (wrapper == null)
                    throw new PKCS11Exception("PKCS11 Wrapper arguments is null", PKCS11ReturnCode.ARGUMENTS_BAD);

                if (hSession == 0)
                    throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.SESSION_HANDLE_INVALID);

                if (attribTemplate == null)
                    throw new PKCS11Exception("Attribute array argument is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);

                if (P11Object == null)
                    throw new PKCS11Exception("PKCS#11 Object Container argument is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);

                // OPTION_NONE is rejected before any token call.
                if (options == P11ATTRIBSRCH.OPTION_NONE)
                    throw new PKCS11Exception("PKKCS#11 Attribute Search argument in invalid", PKCS11ReturnCode.ARGUMENTS_BAD);


                // Process attributes
                for (int index = 0; index < attribTemplate.Count(); index++)
                {
                    // The caller's template entries are reset in place, so after the call they
                    // hold no buffer pointer and no length.
                    attribTemplate[index].ulValueLen = 0;
                    attribTemplate[index].pValue = IntPtr.Zero;

                    attribArray = new CK_ATTRIBUTE[] { attribTemplate[index] };
                    retCode = wrapper.C_GetAttributeValue(hSession, P11Object.getObjectHandle(), attribArray, 1);

                    // Attributes whose length query fails or reports zero are skipped. retCode
                    // keeps that call's code until the next iteration.
                    if (retCode == PKCS11ReturnCode.OK && attribArray[0].ulValueLen > 0)
                    {
                        attribArray[0].pValue = HSUtils.UnmanagedMemoryUtils.AllocateMemory((int)attribArray[0].ulValueLen);


                        retCode = wrapper.C_GetAttributeValue(hSession, P11Object.getObjectHandle(), attribArray, 1);
                        if (retCode == PKCS11ReturnCode.OK)
                        {
                            if (out_Obj == null)
                                out_Obj = new PKCS11ObjectContainer(P11Object.getObjectHandle());

                            // The temporary container is created on the first attribute that
                            // returns data, keyed by the same handle as P11Object.
                            retCode = out_Obj.addCK_ATTRIBUTE(ref attribArray[0]);
                            if (retCode != PKCS11ReturnCode.OK)
                                NLog.LogManager.GetCurrentClassLogger()?.Error("Failed to add CK_ATTRIBUTE t PCKS11 Object Container. Error Code - " + PKCS11.ErrorString(retCode));
                        }
                    }

                    // Freed after every fetch. The template entries never received this pointer
                    // because attribArray holds a copy.
                    if (attribArray[0].pValue != IntPtr.Zero)
                    {
                        HSUtils.UnmanagedMemoryUtils.FreeMemory(ref attribArray[0].pValue);
                        attribArray[0].pValue = IntPtr.Zero;
                    }
                }

                //Complete
                if (out_Obj != null)
                {
                    // When nothing was retrieved this whole block is skipped. The method then
                    // returns the status of the last fetch and leaves P11Object's attributes
                    // unchanged.
                    if (((options & P11ATTRIBSRCH.OPTION_EXPECTEDCOUNT) == P11ATTRIBSRCH.OPTION_EXPECTEDCOUNT) && (out_Obj.getAttributeCount() == attribTemplate.Count()))
                    {
                        if (P11Object != null)
                        {
                            tmpAttrList = out_Obj.getAttributes();
                            P11Object.setAttributes(ref tmpAttrList);
                            retCode = PKCS11ReturnCode.OK;
                        }
                    }
                    else if (((options & P11ATTRIBSRCH.OPTION_EXPECTEDCOUNT) == P11ATTRIBSRCH.OPTION_EXPECTEDCOUNT) && (out_Obj.getAttributeCount() != attribTemplate.Count()))
                    {
                        retCode = PKCS11ReturnCode.CANCEL;
                    }
                    else if ((options & P11ATTRIBSRCH.OPTION_ANYCOUNT) == P11ATTRIBSRCH.OPTION_ANYCOUNT)
                    {
                        tmpAttrList = out_Obj.getAttributes();
                        P11Object.setAttributes(ref tmpAttrList);
                        retCode = PKCS11ReturnCode.OK;
                    }
                    else
                    {
                        // Neither count option is set, so nothing is copied and OPTION_INVALID is
                        // returned.
                        retCode = PKCS11ReturnCode.OPTION_INVALID;
                    }

                    out_Obj.clearAttributes();
                    out_Obj = null;
                }
            }
            catch (Exception e)
            {
                string errMsg = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retCode = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return (retCode);
        }

        /// <summary>
        /// Reads the given attributes of one object handle into a new container, which is assigned
        /// to P11Object. Attributes that cannot be read are skipped. P11Object is set to null
        /// first, so it stays null when no attribute was read, and the result is then the status of
        /// the last fetch.
        /// </summary>
        public static PKCS11ReturnCode getObjectAttributesByObjectHandle(PKCS11Wrapper wrapper, uint hSession, uint hObject, CK_ATTRIBUTE[] attribTemplate, ref PKCS11ObjectContainer P11Object)
        {
            PKCS11ReturnCode retCode = PKCS11ReturnCode.OK;
            CK_ATTRIBUTE[]          attribArray = null;
            PKCS11ObjectContainer   out_Obj = null;

            try
            {
                //Arguments

                if (wrapper == null)
                    throw new PKCS11Exception("PKCS11 Wrapper arguments is null", PKCS11ReturnCode.ARGUMENTS_BAD);

                if (hSession == 0)
                    throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.SESSION_HANDLE_INVALID);

                // A zero handle is reported as OBJECT_HANDLE_INVALID rather than ARGUMENTS_BAD.
                if (hObject == 0)
                    throw new PKCS11Exception("One or more arguments is invalid", PKCS11ReturnCode.OBJECT_HANDLE_INVALID);

                if (attribTemplate == null)
                    throw new PKCS11Exception("Attribute array argument is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);


                //Process
                P11Object = null;
                for (int index = 0; index < attribTemplate.Count(); index++)
                {
                    // The caller's template entries are cleared in place before each fetch.
                    attribTemplate[index].pValue = IntPtr.Zero;
                    attribTemplate[index].ulValueLen = 0;

                    attribArray = new CK_ATTRIBUTE[] { attribTemplate[index] };
                    retCode = wrapper.C_GetAttributeValue(hSession, hObject, attribArray, 1) ;

                    if (retCode == PKCS11ReturnCode.OK && attribArray[0].ulValueLen > 0) // Attributes that cannot be retrieved are skipped
                    {
                        attribArray[0].pValue = HSUtils.UnmanagedMemoryUtils.AllocateMemory((int)attribArray[0].ulValueLen);
                        

                        retCode = wrapper.C_GetAttributeValue(hSession, hObject, attribArray, 1);
                        if (retCode == PKCS11ReturnCode.OK)
                        {
                            // The container is created only when the first value arrives, so an
                            // object with nothing readable yields no container.
                            if (out_Obj == null)
                                out_Obj = new PKCS11ObjectContainer(hObject);

                            retCode = out_Obj.addCK_ATTRIBUTE(ref attribArray[0]);

                            if (retCode != PKCS11ReturnCode.OK)
                                NLog.LogManager.GetCurrentClassLogger()?.Error("Failed to add CK_ATTRIBUTE to Container Object. Error Code - " + PKCS11.ErrorString(retCode));
                        }
                    }

                    if (attribArray[0].pValue != IntPtr.Zero)
                    {
                        HSUtils.UnmanagedMemoryUtils.FreeMemory(ref attribArray[0].pValue);
                        attribArray[0].pValue = IntPtr.Zero;
                    }

                    attribArray[0].ulValueLen = 0;
                }

                // Complete
                if (out_Obj != null)
                {
                    // The result is OK whenever at least one attribute was read, even if a later
                    // fetch failed.
                    P11Object = out_Obj;
                    retCode = PKCS11ReturnCode.OK;
                }
            }
            catch (Exception e)
            {
                string errMsg = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retCode = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return (retCode);
        }

        /// <summary>
        /// Overload for a nullable template with the same flow. A null entry throws at .Value, and
        /// the method returns EXCEPTION_OCCURRED with P11Object null.
        /// </summary>
        public static PKCS11ReturnCode getObjectAttributesByObjectHandle(PKCS11Wrapper wrapper, uint hSession, uint hObject, CK_ATTRIBUTE?[] attribTemplate, ref PKCS11ObjectContainer P11Object)
        {
            PKCS11ReturnCode retCode = PKCS11ReturnCode.OK;
            CK_ATTRIBUTE[]          attribArray = null;
            PKCS11ObjectContainer   out_Obj = null;

            try
            {
                //Arguments

                if (wrapper == null)
                    throw new PKCS11Exception("PKCS11 Wrapper arguments is null", PKCS11ReturnCode.ARGUMENTS_BAD);

                if (hSession == 0)
                    throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.SESSION_HANDLE_INVALID);

                if (hObject == 0)
                    throw new PKCS11Exception("One or more arguments is invalid", PKCS11ReturnCode.OBJECT_HANDLE_INVALID);

                if (attribTemplate == null)
                    throw new PKCS11Exception("Attribute array argument is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);


                //Process
                P11Object = null;
                for (int index = 0; index < attribTemplate.Count(); index++)
                {
                    attribTemplate[index]?.clearValue();

                    // The nullable value is copied into the one-entry array, so the fetch below
                    // does not write back into the caller's template.
                    attribArray = new CK_ATTRIBUTE[] { attribTemplate[index].Value };
                    retCode = wrapper.C_GetAttributeValue(hSession, hObject, attribArray, 1);

                    if (retCode == PKCS11ReturnCode.OK && attribArray[0].ulValueLen > 0) // Attributes that cannot be retrieved are skipped
                    {
                        attribArray[0].pValue = HSUtils.UnmanagedMemoryUtils.AllocateMemory((int)attribArray[0].ulValueLen);


                        retCode = wrapper.C_GetAttributeValue(hSession, hObject, attribArray, 1);
                        if (retCode == PKCS11ReturnCode.OK)
                        {
                            if (out_Obj == null)
                                out_Obj = new PKCS11ObjectContainer(hObject);

                            retCode = out_Obj.addCK_ATTRIBUTE(ref attribArray[0]);

                            if (retCode != PKCS11ReturnCode.OK)
                                NLog.LogManager.GetCurrentClassLogger()?.Error("Failed to add CK_ATTRIBUTE to Container Object. Error Code - " + PKCS11.ErrorString(retCode));
                        }
                    }

                    if (attribArray[0].pValue != IntPtr.Zero)
                    {
                        HSUtils.UnmanagedMemoryUtils.FreeMemory(ref attribArray[0].pValue);
                        attribArray[0].pValue = IntPtr.Zero;
                    }

                    attribArray[0].ulValueLen = 0;
                }

                // Complete
                if (out_Obj != null)
                {
                    P11Object = out_Obj;
                    retCode = PKCS11ReturnCode.OK;
                }
            }
            catch (Exception e)
            {
                string errMsg = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retCode = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return (retCode);
        }


        /// <summary>
        /// Walks every PC/SC reader in order. For each it reads the ATR, resolves a config
        /// container through the registry and the detection callback, takes the container's
        /// wrapper, initialises it and looks for a PKCS#11 slot whose description matches the
        /// reader name. The first reader that yields a card ends the search, with its wrapper left
        /// initialised; for other readers the wrapper is finalised and the next reader is tried.
        /// Per-reader lookup failures only log warnings, but a C_Initialize failure ends the whole
        /// search.
        /// </summary>
        public static PKCS11ReturnCode getP11SupportedCardForFirstDetectedReader(CK_C_INITIALIZE_ARGS initArg, out P11SupportedCard outSupportedCard, OnRequiredSmartCardDetectedDelegate onRequiredSmartCardDetected)
        {
            CommonReturnCode                cRes             = HSUtils.CommonReturnCode.OK;
            SCardFunctionReturnCodes        winScardRetCode  = HSWinSCard.SCardFunctionReturnCodes.OK;
            PKCS11ReturnCode                retCode          = HSPKCS11Wrapper.PKCS11ReturnCode.OK;

            List<String>                    detectedReaders  = null;
            P11SupportedCard                foundSupportedCard = null;
            PKCS11Wrapper       foundWrapper       = null;
            SmartCardConfigContainer        scCardConfig     = null;

            bool                            hasFoundCard     = false;
            byte[]                          atrData          = null;
            uint                            atrLen           = 0;

            outSupportedCard = null;
            try
            {

                // The registry is a process-wide static that must be loaded before any discovery
                // call.
                if (HSSmartCardRegistryXML.SmartCardConfigXMLUtils.smartCardRegistry == null)
                {
                    throw new PKCS11Exception("Smart Card Registry has not been initialized", PKCS11ReturnCode.OPERATION_NOT_INITIALIZED);
                }
                winScardRetCode = WinSCard.GetListOfSmartCardReaders(ref detectedReaders);

                // The reader status is folded into GENERAL_ERROR; only its text survives in the
                // message.
                if (winScardRetCode != SCardFunctionReturnCodes.OK)
                    throw new PKCS11Exception(new SCardException("WINSCardGetAttachedSmartCardReaders failed", winScardRetCode).Message, PKCS11ReturnCode.GENERAL_ERROR);

                foreach (String item in detectedReaders)
                {
                    // The ATR is read fresh for each reader, so a card swapped between calls is
                    // seen as it is now.
                    winScardRetCode = WinSCard.GetSmartCardATR(item, out atrData, out atrLen);
                    if (winScardRetCode != SCardFunctionReturnCodes.OK)
                    {
                        // A card removed between listing and reading is expected and is not
                        // logged.
                        if(winScardRetCode != SCardFunctionReturnCodes.WINSCARD_W_REMOVED_CARD)
                            _logger.Warn(new SCardException("GetSmartCardATR failed for reader '" + item + "'", winScardRetCode).Message);
                    }
                    else
                    {
                        // The callback is passed through to the helper, which uses it to resolve
                        // the card in this reader.
                        winScardRetCode = HSWinSCardUtils.WinSCardUtils.GetSmartCardConfigContainerForReaderWithSpeificSmartCardATR(item, atrData, out scCardConfig, onRequiredSmartCardDetected);
                        if (winScardRetCode != SCardFunctionReturnCodes.OK)
                        {
                            // The container is dropped so the next reader starts without one.
                            scCardConfig = null;
                            _logger.Warn(new SCardException("GetSmartCardConfigContainerForReaderWithSpeificSmartCardATR failed for reader '" + item + "'", winScardRetCode).Message);
                        }
                        else
                        {
                            cRes = GetP11WrapperFromSmartCardConfigContainer(scCardConfig, out foundWrapper);
                            if (cRes != CommonReturnCode.OK)
                            {
                                _logger.Warn(new CommonException("GetP11WrapperFromSmartCardConfigContainerfailed for reader '" + item + "'", cRes).Message);
                            }
                            else
                            {
                                // Any non-OK result aborts the whole search instead of moving on
                                // to the next reader.
                                retCode = foundWrapper.C_Initialize(initArg);
                                if (retCode != PKCS11ReturnCode.OK)
                                    throw new PKCS11Exception("C_Initialize failed", retCode);

                                // The reader name is matched against trimmed PKCS#11 slot
                                // descriptions inside this call.
                                retCode = GetP11SlotDetailsForTokenByCardReaderName(item, foundWrapper, scCardConfig, out foundSupportedCard);
                                if (retCode == PKCS11ReturnCode.OK)
                                {
                                    // The wrapper is left initialised for the caller, who must
                                    // finalise it when finished with the card.
                                    outSupportedCard = foundSupportedCard;
                                    hasFoundCard = true;
                                    break;
                                }
                                // Undoes this reader's initialisation before the next reader is
                                // tried. Its return code is ignored.
                                foundWrapper.C_Finalize(IntPtr.Zero);
                            }
                        }
                    }
                }

                if (hasFoundCard == false)
                {
                    _logger.Warn("Failed to find a matching P11 Library for the Smart Card");
                    // When no reader matched, the last slot-search code is kept if there was one,
                    // for example NO_SMARTCARD_READER_PRESENT. TOKEN_NOT_RECOGNIZED is used only
                    // when every reader failed before reaching the wrapper stage.
                    if (retCode == HSPKCS11Wrapper.PKCS11ReturnCode.OK)
                        retCode = HSPKCS11Wrapper.PKCS11ReturnCode.TOKEN_NOT_RECOGNIZED;
                }
            }
            catch (Exception e)
            {
                // Finalises the wrapper of the reader that was being processed when the exception
                // occurred. Wrappers from earlier readers were already finalised in the loop.
                if (foundWrapper != null && foundWrapper.isInitialized)
                    foundWrapper.C_Finalize(IntPtr.Zero);

                outSupportedCard = null;
                string errMsg = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retCode = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }
            
            return (retCode);
        }

        /// <summary>
        /// Same reader walk as getP11SupportedCardForFirstDetectedReader, except that the caller's
        /// ATR is passed to the registry helper for every reader instead of an ATR read from the
        /// card. The detection callback is required here.
        /// </summary>
        public static PKCS11ReturnCode getP11SupportedCardByATRForFirstReaderWithSmartCardPresent(byte[] ATR, CK_C_INITIALIZE_ARGS initArg, out P11SupportedCard outSupportedCard, OnRequiredSmartCardDetectedDelegate onRequiredSmartCardDetected)
        {            
            SCardFunctionReturnCodes        winScardRetCode     = SCardFunctionReturnCodes.OK;
            PKCS11ReturnCode                retCode             = PKCS11ReturnCode.OK;
            SmartCardConfigContainer         scCardConfig        = null;
            List<String>                    detectedReaders     = null;
            P11SupportedCard                foundSupportedCard  = null;
            PKCS11Wrapper       foundWrapper        = null;

            bool                            foundCard           = false;

            outSupportedCard = null;
            try
            {
                if (ATR == null)
                    throw new PKCS11Exception("ATR argument is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);

                if (onRequiredSmartCardDetected == null)
                    throw new PKCS11Exception("onRequiredSmartCardDetected delegate is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);

                if (HSSmartCardRegistryXML.SmartCardConfigXMLUtils.smartCardRegistry == null)
                {
                    throw new PKCS11Exception("Smart Card Registry has not been initialized", PKCS11ReturnCode.OPERATION_NOT_INITIALIZED);
                }
                winScardRetCode = WinSCard.GetListOfSmartCardReaders(ref detectedReaders);

                if (winScardRetCode != SCardFunctionReturnCodes.OK)
                    throw new PKCS11Exception(new SCardException("WINSCardGetAttachedSmartCardReaders failed", winScardRetCode).Message, PKCS11ReturnCode.GENERAL_ERROR);


                foreach (String item in detectedReaders)
                {
                    // The same ATR is tried against every reader in list order, and the first
                    // reader with a usable slot wins.
                    winScardRetCode = HSWinSCardUtils.WinSCardUtils.GetSmartCardConfigContainerForReaderWithSpeificSmartCardATR(item, ATR, out scCardConfig, onRequiredSmartCardDetected);
                    if (winScardRetCode != SCardFunctionReturnCodes.OK)
                    {
                        scCardConfig = null;

                        _logger.Warn("WINSCardGetP11WrapperFromSmartCardATR failed for reader '" + item + "'");
                    }
                    else
                    {
                        if (GetP11WrapperFromSmartCardConfigContainer(scCardConfig, out foundWrapper) != CommonReturnCode.OK)
                            _logger.Warn("GetP11WrapperFromSmartCardConfigContainer failed for reader '" + item + "'");
                        else
                        {
                            // A C_Initialize failure throws and stops this walk. The card-series
                            // and manufacturer searches see it only as a failed ATR and move on to
                            // the next one.
                            retCode = foundWrapper.C_Initialize(initArg);
                            if (retCode != PKCS11ReturnCode.OK)
                                throw new PKCS11Exception("C_Initialize failed", retCode);

                            retCode = GetP11SlotDetailsForTokenByCardReaderName(item, foundWrapper, scCardConfig, out foundSupportedCard);
                            if (retCode == PKCS11ReturnCode.OK)
                            {
                                outSupportedCard = foundSupportedCard;
                                foundCard        = true;
                                break;
                            }
                            // The wrapper is finalised before the next reader when the slot search
                            // did not succeed.
                            foundWrapper.C_Finalize(IntPtr.Zero);
                        }
                    }
                }

                if (foundCard == false)
                {
                    _logger.Warn("Failed to find a matching P11 Library for the Smart Card");

                    if(retCode == PKCS11ReturnCode.OK)
                        retCode = PKCS11ReturnCode.TOKEN_NOT_RECOGNIZED;
                }
            }
            catch (Exception e)
            {
                if (foundWrapper != null && foundWrapper.isInitialized)
                    foundWrapper.C_Finalize(IntPtr.Zero);

                outSupportedCard = null;
                string errMsg = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retCode = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return (retCode);
        }

        /// <summary>
        /// Tries each ATR of every registry card of the given numeric series, in registry order,
        /// through getP11SupportedCardByATRForFirstReaderWithSmartCardPresent, and returns the
        /// first card found. If none is found the result is TOKEN_NOT_PRESENT, replacing whatever
        /// the per-ATR searches returned.
        /// </summary>
        public static PKCS11ReturnCode getP11SupportedCardByCardSeriesForFirstReaderWithMatchingSmartCardPresent(uint series, CK_C_INITIALIZE_ARGS initArg, out P11SupportedCard outSupportedCard, OnRequiredSmartCardDetectedDelegate onRequiredSmartCardDetected)
        {
            PKCS11ReturnCode            retCode         = PKCS11ReturnCode.OK;
            P11SupportedCard            foundSupportCard= null;
            List<SCardInfo>             scardInfoList   = null;
            bool                        hasFoundCard    = false;

            outSupportedCard = null;
            try
            {
                if (HSSmartCardRegistryXML.SmartCardConfigXMLUtils.smartCardRegistry == null)
                {
                    throw new PKCS11Exception("Smart Card Registry has not been initialized", PKCS11ReturnCode.OPERATION_NOT_INITIALIZED);
                }
                // A registry failure, including an unknown series, is reported as GENERAL_ERROR
                // before any reader is touched.
                if (HSSmartCardRegistryXML.SmartCardConfigXMLUtils.smartCardRegistry.SCardInfoReg.GetSmartCardInfoByCardSeries(series, out scardInfoList) != CommonReturnCode.OK)
                {
                    throw new PKCS11Exception("GetSmartCardInfoBYCardSeries failed. Check the log for futher information", PKCS11ReturnCode.GENERAL_ERROR);
                }

                foreach (SCardInfo item in scardInfoList)
                {
                    // Each card info may list several interfaces, each with its own ATR. Both
                    // loops stop at the first success.
                    foreach (ICardInterface cardInterface in item.CardInterfaces.Interfaces)
                    {
                        // Each attempt reruns the full reader walk. With 2 readers and 3 candidate
                        // ATRs there can be up to 6 registry lookups, each possibly followed by an
                        // initialise and finalise cycle.
                        retCode = getP11SupportedCardByATRForFirstReaderWithSmartCardPresent(cardInterface.ATRArray, initArg, out foundSupportCard, onRequiredSmartCardDetected);
                        if (retCode == HSPKCS11Wrapper.PKCS11ReturnCode.OK)
                        {
                            hasFoundCard = true;
                            break;
                        }
                    }
                    if (hasFoundCard == true)
                    {
                        break;
                    }
                }

                if (hasFoundCard == true)
                {
                    outSupportedCard = foundSupportCard;
                    retCode          = PKCS11ReturnCode.OK;
                }
                else
                {
                    outSupportedCard = null;
                    NLog.LogManager.GetCurrentClassLogger()?.Error("Failed to find any Smart Card Reader with a matching token Smart Card.");
                    // The per-ATR error codes are discarded in favour of this single code.
                    retCode = PKCS11ReturnCode.TOKEN_NOT_PRESENT;
                }
            }
            catch (Exception e)
            {
                string errMsg      = null;
                outSupportedCard = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retCode = (e as PKCS11Exception).returnCode;
                    errMsg      = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return (retCode);
        }

        /// <summary>
        /// Same search as the numeric series overload, with the series passed to the registry
        /// lookup as a string.
        /// </summary>
        public static PKCS11ReturnCode getP11SupportedCardByCardSeriesForFirstReaderWithMatchingSmartCardPresent(string series, CK_C_INITIALIZE_ARGS initArg, out P11SupportedCard outSupportedCard, OnRequiredSmartCardDetectedDelegate onRequiredSmartCardDetected)
        {
            PKCS11ReturnCode        retCode             = PKCS11ReturnCode.OK;
            P11SupportedCard    foundSupportCard    = null;
            List<SCardInfo>     scardInfoList       = null;
            bool                hasFoundCard        = false;

            outSupportedCard = null;
            try
            {
                if (HSSmartCardRegistryXML.SmartCardConfigXMLUtils.smartCardRegistry == null)
                {
                    throw new PKCS11Exception("Smart Card Registry has not been initialized", PKCS11ReturnCode.OPERATION_NOT_INITIALIZED);
                }
                if (HSSmartCardRegistryXML.SmartCardConfigXMLUtils.smartCardRegistry.SCardInfoReg.GetSmartCardInfoByCardSeries(series, out scardInfoList) != CommonReturnCode.OK)
                {
                    throw new PKCS11Exception("GetSmartCardInfoBYCardSeries failed. Check the log for futher information", PKCS11ReturnCode.GENERAL_ERROR);
                }

                foreach (SCardInfo item in scardInfoList)
                {
                    foreach (ICardInterface cardInterface in item.CardInterfaces.Interfaces)
                    {
                        retCode = getP11SupportedCardByATRForFirstReaderWithSmartCardPresent(cardInterface.ATRArray, initArg, out foundSupportCard, onRequiredSmartCardDetected);
                        if (retCode == HSPKCS11Wrapper.PKCS11ReturnCode.OK)
                        {
                            hasFoundCard = true;
                            break;
                        }
                    }
                    if (hasFoundCard == true)
                    {
                        break;
                    }
                }

                if (hasFoundCard == true)
                {
                    outSupportedCard = foundSupportCard;
                    retCode = PKCS11ReturnCode.OK;
                }
                else
                {
                    outSupportedCard = null;
                    NLog.LogManager.GetCurrentClassLogger()?.Error("Failed to find any Smart Card Reader with a matching token Smart Card.");
                    retCode = PKCS11ReturnCode.TOKEN_NOT_PRESENT;
                }
            }
            catch (Exception e)
            {
                string errMsg = null;
                outSupportedCard = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retCode = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return (retCode);
        }

        /// <summary>
        /// Same ATR-driven search over the cards the registry lists for a manufacturer. The true
        /// argument is passed to that lookup unchanged.
        /// </summary>
        public static PKCS11ReturnCode getP11SupportedCardByManufacturerForFirstReaderWithMatchingSmartCardPresent(string manufacturer, CK_C_INITIALIZE_ARGS initArg, out P11SupportedCard outSupportedCard, OnRequiredSmartCardDetectedDelegate onRequiredSmartCardDetected)
        {
            PKCS11ReturnCode        retCode             = HSPKCS11Wrapper.PKCS11ReturnCode.OK;
            P11SupportedCard    foundSupportCard    = null;
            List<SCardInfo>            scardInfoList       = null;
            bool                hasFoundCard        = false;

            outSupportedCard = null;
            try
            {
                if (HSSmartCardRegistryXML.SmartCardConfigXMLUtils.smartCardRegistry == null)
                {
                    throw new PKCS11Exception("Smart Card Registry has not been initialized", PKCS11ReturnCode.OPERATION_NOT_INITIALIZED);
                }
                if (HSSmartCardRegistryXML.SmartCardConfigXMLUtils.smartCardRegistry.SCardInfoReg.GetSmartCardInfoByManufacturer(manufacturer, true, out scardInfoList) != CommonReturnCode.OK)
                {
                    throw new PKCS11Exception("GetSmartCardInfoBYCardSeries failed. Check the log for futher information", PKCS11ReturnCode.GENERAL_ERROR);
                }

                foreach (SCardInfo item in scardInfoList)
                {
                    foreach (ICardInterface cardInterface in item.CardInterfaces.Interfaces)
                    {
                        retCode = getP11SupportedCardByATRForFirstReaderWithSmartCardPresent(cardInterface.ATRArray, initArg, out foundSupportCard, onRequiredSmartCardDetected);
                        if (retCode == HSPKCS11Wrapper.PKCS11ReturnCode.OK)
                        {
                            hasFoundCard = true;
                            break;
                        }
                    }
                    if (hasFoundCard == true)
                    {
                        break;
                    }
                }

                if (hasFoundCard == true)
                {
                    outSupportedCard = foundSupportCard;
                    retCode = PKCS11ReturnCode.OK;
                }
                else
                {
                    outSupportedCard = null;
                    NLog.LogManager.GetCurrentClassLogger()?.Error("Failed to find any Smart Card Reader with a matching token Smart Card.");
                    retCode = PKCS11ReturnCode.TOKEN_NOT_PRESENT;
                }
            }
            catch (Exception e)
            {
                string errMsg = null;
                outSupportedCard = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retCode = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return (retCode);
        }

        /// <summary>
        /// Reader walk that lets the registry helper pick a supported card in each reader, with no
        /// ATR from the caller. Otherwise it follows the same pattern as the other first-reader
        /// searches: initialise, match the slot, then keep or finalise.
        /// </summary>
        public static PKCS11ReturnCode getP11SupportedCardForFirstReaderWithMatchingSmartCardPresent(CK_C_INITIALIZE_ARGS initArg, out P11SupportedCard outSupportedCard, OnRequiredSmartCardDetectedDelegate onRequiredSmartCardDetected)
        {
            HSWinSCard.SCardFunctionReturnCodes    winScardRetCode      = HSWinSCard.SCardFunctionReturnCodes.OK;
            HSPKCS11Wrapper.PKCS11ReturnCode          retCode              = HSPKCS11Wrapper.PKCS11ReturnCode.OK;
            PKCS11Wrapper         foundWrapper         = null;

            List<String>            detectedReaders      = null;
            P11SupportedCard        foundSupportedCard   = null;
            SmartCardConfigContainer   scCardConfig         = null;


            bool    hasFoundCard        = false;

            outSupportedCard = null;
            try
            {
                if (HSSmartCardRegistryXML.SmartCardConfigXMLUtils.smartCardRegistry == null)
                {
                    throw new PKCS11Exception("Smart Card Registry has not been initialized", PKCS11ReturnCode.OPERATION_NOT_INITIALIZED);
                }
                if (onRequiredSmartCardDetected == null)
                    throw new PKCS11Exception("onRequiredSmartCardDetected delegate is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);

                winScardRetCode = WinSCard.GetListOfSmartCardReaders(ref detectedReaders);
                // This failure is thrown as an SCardException, which is not a PKCS11Exception, so
                // it is returned as EXCEPTION_OCCURRED rather than GENERAL_ERROR.
                if (winScardRetCode != SCardFunctionReturnCodes.OK)
                    throw new SCardException("GetAttachedSmartCardReaders failed", winScardRetCode);

                foreach (String item in detectedReaders)
                {
                    // Readers where the helper finds no supported card are logged and skipped.
                    winScardRetCode = HSWinSCardUtils.WinSCardUtils.GetSmartCardConfigContainerFromSmartCardReaderWithSupportedSmartCard(item, out scCardConfig, onRequiredSmartCardDetected);
                    if (winScardRetCode != SCardFunctionReturnCodes.OK)
                    {
                        _logger.Warn("WINSCardGetP11WrapperFromSmartCardATR failed");
                    }
                    else
                    {
                        if (GetP11WrapperFromSmartCardConfigContainer(scCardConfig, out foundWrapper) != CommonReturnCode.OK)
                            _logger.Warn("GetP11WrapperFromSmartCardConfigContainer failed for reader '" + item + "'");
                        else
                        {
                            retCode = foundWrapper.C_Initialize(initArg);
                            if (retCode != PKCS11ReturnCode.OK)
                                throw new PKCS11Exception("C_Initialize failed", retCode);

                            retCode = GetP11SlotDetailsForTokenByCardReaderName(item, foundWrapper, scCardConfig, out foundSupportedCard);
                            if (retCode == PKCS11ReturnCode.OK)
                            {
                                outSupportedCard = foundSupportedCard;
                                hasFoundCard    = true;
                                break;
                            }
                            // The wrapper is finalised when the named reader has no matching slot,
                            // before the next reader is tried.
                            foundWrapper.C_Finalize(IntPtr.Zero);
                        }
                    }
                }

                if (hasFoundCard == false)
                {
                    _logger.Warn("Failed to find a matching P11 Library for the Smart Card");
                    if (retCode == HSPKCS11Wrapper.PKCS11ReturnCode.OK)
                        retCode = HSPKCS11Wrapper.PKCS11ReturnCode.TOKEN_NOT_RECOGNIZED;
                }
            }
            catch (Exception e)
            {
                string errMsg = null;
                outSupportedCard = null;

                if ((foundWrapper != null) && (foundWrapper.isInitialized == true))
                    foundWrapper.C_Finalize(IntPtr.Zero);

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retCode = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return (retCode);
        }

        /// <summary>
        /// Resolves the card in one named reader. It gets the config container and the wrapper,
        /// initialises the wrapper if needed, then finds the slot whose description matches the
        /// name. Unlike the multi-reader searches it initialises only a wrapper that is not yet
        /// initialised. Its catch, however, finalises any initialised wrapper, including one that
        /// was initialised before the call.
        /// </summary>
        public static HSPKCS11Wrapper.PKCS11ReturnCode getP11SupportedCardForSmartCardInNamedReader(string readerName, CK_C_INITIALIZE_ARGS initArg, out P11SupportedCard outSupportedCard, OnRequiredSmartCardDetectedDelegate onRequiredSmartCardDetected)
        {
            HSWinSCard.SCardFunctionReturnCodes    winScardRetCode      = HSWinSCard.SCardFunctionReturnCodes.OK;
            HSPKCS11Wrapper.PKCS11ReturnCode          retCode              = HSPKCS11Wrapper.PKCS11ReturnCode.OK;
            SmartCardConfigContainer   scCardConfig         = null;
            PKCS11Wrapper         foundWrapper         = null;

            P11SupportedCard        foundSupportedCard   = null;
            bool                    foundCard            = false;

            outSupportedCard = null;
            try
            {
                // Only the empty string is rejected here. A null name falls through to default,
                // because a switch on null matches no case label.
                switch (readerName)
                {
                    case "":
                        throw new PKCS11Exception("Reader Name is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);

                    default:
                        if (HSSmartCardRegistryXML.SmartCardConfigXMLUtils.smartCardRegistry == null)
                        {
                            throw new PKCS11Exception("Smart Card Registry has not been initialized", PKCS11ReturnCode.OPERATION_NOT_INITIALIZED);
                        }
                        break;
                }

                if (onRequiredSmartCardDetected == null)
                    throw new PKCS11Exception("onRequiredSmartCardDetected delegate is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);

                winScardRetCode = HSWinSCardUtils.WinSCardUtils.GetSmartCardConfigContainerFromSmartCardReaderWithSupportedSmartCard(readerName, out scCardConfig, onRequiredSmartCardDetected);
                if (winScardRetCode != SCardFunctionReturnCodes.OK)
                {
                    // A missing reader is mapped to NO_SMARTCARD_READER_PRESENT. Every other
                    // helper failure becomes TOKEN_NOT_RECOGNIZED.
                    if (winScardRetCode == HSWinSCard.SCardFunctionReturnCodes.WINSCARD_E_NO_READERS_AVAILABLE)
                        throw new PKCS11Exception("GetSmartCardConfigContainerFromSmartCardReaderWithSupportedSmartCard failed. No corresponding Smart Card Reader '" + readerName + "' is available", PKCS11ReturnCode.NO_SMARTCARD_READER_PRESENT);

                    throw new PKCS11Exception("GetSmartCardConfigContainerFromSmartCardReaderWithSupportedSmartCard failed", PKCS11ReturnCode.TOKEN_NOT_RECOGNIZED);
                }

                if (GetP11WrapperFromSmartCardConfigContainer(scCardConfig, out foundWrapper) != CommonReturnCode.OK)
                    throw new PKCS11Exception("GetP11WrapperFromSmartCardConfigContainer failed", PKCS11ReturnCode.GENERAL_ERROR);

                // An already initialised wrapper is reused as it is, so no
                // finalise-and-reinitialise happens on this path.
                if (!foundWrapper.isInitialized)
                {
                    // Initialize Wrapper
                    retCode = foundWrapper.C_Initialize(initArg);
                    if (retCode != PKCS11ReturnCode.OK)
                        throw new PKCS11Exception("C_Initialize failed", retCode);
                }

                // On a non-OK result the wrapper stays initialised; only the exception path
                // finalises it.
                retCode = GetP11SlotDetailsForTokenByCardReaderName(readerName, foundWrapper, scCardConfig, out foundSupportedCard);

                if (retCode == PKCS11ReturnCode.OK)
                {
                    outSupportedCard = foundSupportedCard;
                    foundCard        = true;
                }

                if (foundCard == false)
                {
                    _logger.Warn("Failed to find a matching P11 Library for the Smart Card");

                    if(retCode == PKCS11ReturnCode.OK)
                        retCode = PKCS11ReturnCode.TOKEN_NOT_RECOGNIZED;
                }
            }
            catch (Exception e)
            {
                if (foundWrapper != null && foundWrapper.isInitialized)
                    foundWrapper.C_Finalize(IntPtr.Zero);

                outSupportedCard = null;
                string errMsg = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retCode = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }



            return (retCode);
        }

        /// <summary>
        /// Picks the first PKCS#11 slot holding a token whose card the registry knows. It fills
        /// slotDetails with slot info, token info, card info and the preferred CL_PKCS11_SCARD DLL
        /// entry. Slots whose info cannot be read, or that hold no token, are skipped. Any later
        /// failure on a slot, such as an unknown ATR, ends the search with an error instead of
        /// moving on.
        /// </summary>
        public static PKCS11ReturnCode getFirstCardReaderWithSupportedCardPresent(PKCS11Wrapper wrapper, out P11SlotDetails slotDetails)
        {
            PKCS11ReturnCode     retCode        = PKCS11ReturnCode.OK;
            byte[]      atrData         = null;
            uint        atrLen          = 0;

            uint[]      slotArrayP11    = null;
            uint        slotCountP11    = 0;

            CK_SLOT_INFO chosenSlotInfo;

            CK_TOKEN_INFO chosenTokenInfo;

            SmartCardDLLEntry foundDLLDesc = null;

            // slotDetails is always a new object, never null, even when the result is an error.
            slotDetails = new P11SlotDetails();

            try
            {
                slotDetails.clear();

                if (HSSmartCardRegistryXML.SmartCardConfigXMLUtils.smartCardRegistry == null)
                {
                    throw new PKCS11Exception("Smart Card Registry has not been initialized", PKCS11ReturnCode.OPERATION_NOT_INITIALIZED);
                }
                if (wrapper == null)
                    throw new PKCS11Exception("PKCS11 Wrapper argument is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);


                // true restricts the list to slots with a token present.
                retCode = wrapper.C_GetSlotList(true, ref slotArrayP11, ref slotCountP11);
                if (retCode != HSPKCS11Wrapper.PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("C_GetSlotList failed", retCode);

                if (slotCountP11 == 0)
                    throw new PKCS11Exception("No Card Readers are attached to the system.", PKCS11ReturnCode.NO_SMARTCARD_READER_PRESENT);


                // If every slot is skipped, the result is the code of the last skip, such as
                // TOKEN_NOT_PRESENT, and slotDetails stays cleared.
                foreach (uint item in slotArrayP11)
                {
                    chosenSlotInfo = new CK_SLOT_INFO();
                    chosenSlotInfo.clear();

                    retCode = wrapper.C_GetSlotInfo(item, ref chosenSlotInfo);
                    if (retCode != HSPKCS11Wrapper.PKCS11ReturnCode.OK)
                    {
                        _logger.Warn("C_GetSlotInfo failed to get Slot Info strucutre destails.");
                        continue;
                    }

                    chosenTokenInfo = new CK_TOKEN_INFO();
                    chosenTokenInfo.clear();

                    retCode = wrapper.C_GetTokenInfo(item, ref chosenTokenInfo);
                    // A token removed after the slot list was taken is skipped rather than treated
                    // as an error.
                    if (retCode == HSPKCS11Wrapper.PKCS11ReturnCode.TOKEN_NOT_PRESENT)
                        continue;

                    if (retCode != HSPKCS11Wrapper.PKCS11ReturnCode.OK)
                        throw new PKCS11Exception("C_getTokenInfo failed", retCode);

                    // PKCS#11 slot descriptions are blank-padded fixed-length fields. Trimming
                    // gives the reader name used to read the ATR over PC/SC.
                    if (WinSCard.GetSmartCardATR(chosenSlotInfo.slotDescription.Trim(), out atrData, out atrLen) != SCardFunctionReturnCodes.OK)
                        throw new PKCS11Exception("Failed to obtain Smart Card ATR", PKCS11ReturnCode.DEVICE_ERROR);


						SmartCardInfoAssociation scardAssoc = null;
						// The registry is searched by the raw ATR bytes from the reader.
						if (HSSmartCardRegistryXML.SmartCardConfigXMLUtils.smartCardRegistry.GetSmartCardInfoAssociationByATR(atrData, out scardAssoc) != CommonReturnCode.OK)
							throw new PKCS11Exception("GetSmartCardInfoAssociationByATR failed to find assoc", PKCS11ReturnCode.GENERAL_ERROR);

					    // Only CL_PKCS11_SCARD entries are considered here, unlike
					    // getAllCardReadersWithSupportedCardPresent, which asks for PKCS11_WRAPPER
					    // and CSP_PROCESSOR.
					    if (scardAssoc.GetPreferredSmartCardDLLEntry(SCardInterfaceProviderType.CL_PKCS11_SCARD, out foundDLLDesc) != CommonReturnCode.OK)
                            throw new PKCS11Exception("GetSmartCardInfoAssociationByATR failed to find assoc", PKCS11ReturnCode.GENERAL_ERROR);



                        slotDetails.slotID          = item;
                        slotDetails.slotInfo        = chosenSlotInfo;
                        slotDetails.tokenDetails.clear();
                        slotDetails.tokenDetails.tokenInfo         = chosenTokenInfo;
                        slotDetails.tokenDetails.cardInfo          = scardAssoc.SmartCardInformation;
                        slotDetails.tokenDetails.dllEntry          = foundDLLDesc;
                        slotDetails.tokenDetails.flags                = P11CommonContentFlags.CARD_INFO | P11CommonContentFlags.TOKEN_INFO | P11CommonContentFlags.SC_PROCESSOR_INFO;
                        slotDetails.flags             = P11CommonContentFlags.HAS_SLOT_INFO | P11CommonContentFlags.HAS_SLOT_DETAILS | P11CommonContentFlags.HAS_TOKEN_DETAILS;

                        break;
                }
            }
            catch (Exception e)
            {
                string errMsg = null;
                // On failure slotDetails is cleared but still returned as an object.
                slotDetails.clear();

                if (e.GetType() == typeof(HSPKCS11Wrapper.PKCS11Exception))
                {
                    retCode = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = HSPKCS11Wrapper.PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return (retCode);
        }

        /// <summary>
        /// Like getFirstCardReaderWithSupportedCardPresent, but collects every slot holding a token
        /// whose ATR the registry can map to a PKCS11_WRAPPER or CSP_PROCESSOR DLL entry. One
        /// failing ATR or registry lookup aborts the whole scan and returns no list. There is no
        /// registry null check, so an unloaded registry ends as EXCEPTION_OCCURRED.
        /// </summary>
        public static PKCS11ReturnCode getAllCardReadersWithSupportedCardPresent(PKCS11Wrapper wrapper, out List<P11SlotDetails> allSlots)
        {
            PKCS11ReturnCode         retCode        = PKCS11ReturnCode.OK;
            byte[]          atrData         = null;
            uint            atrLen          = 0;

            uint[]          slotArrayP11    = null;
            uint            slotCountP11    = 0;

            CK_SLOT_INFO chosenSlotInfo;

            P11SlotDetails thisSlot                  = null;

            SmartCardInfo.SCardInfo foundCardInfo      = null;
            SmartCardInfo.SmartCardDLLEntry foundDLLDesc    = null;


            allSlots = null;
            try
            {
                if (wrapper == null)
                    throw new PKCS11Exception("PKCS11 Wrapper argument is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);


                retCode      = wrapper.C_GetSlotList(true, ref slotArrayP11, ref slotCountP11);
                if (retCode != HSPKCS11Wrapper.PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("C_GetSlotList failed", retCode);

                if (slotCountP11 == 0)
                    throw new PKCS11Exception("No Card Readers are attached to the system", PKCS11ReturnCode.NO_SMARTCARD_READER_PRESENT);

                foreach (uint item in slotArrayP11)
                {
                    chosenSlotInfo = new CK_SLOT_INFO();
                    // A slot whose info cannot be read is skipped, and its code stays in retCode
                    // until the next slot overwrites it.
                    retCode        = wrapper.C_GetSlotInfo(item, ref chosenSlotInfo);
                    if (retCode != HSPKCS11Wrapper.PKCS11ReturnCode.OK)
                    {
                        _logger.Warn("C_GetSlotInfo failed to get Slot Info strucutre details. Error Code: " + HSUtils.StringValueExtension.ToStringValue(retCode));
                        continue;
                    }

                    CK_TOKEN_INFO chosenTokenInfo = new CK_TOKEN_INFO();

                    retCode = wrapper.C_GetTokenInfo(item, ref chosenTokenInfo);
                    if (retCode == HSPKCS11Wrapper.PKCS11ReturnCode.TOKEN_NOT_PRESENT)
                        continue;

                    if (retCode != PKCS11ReturnCode.OK)
                        throw new PKCS11Exception("C_getTokenInfo failed", retCode);

                    // The reader name is the trimmed slot description, as in the single-slot
                    // search.
                    if (WinSCard.GetSmartCardATR(chosenSlotInfo.slotDescription.Trim(), out atrData, out atrLen) != SCardFunctionReturnCodes.OK)
                        throw new PKCS11Exception("Failed to obtain Smart Card ATR", PKCS11ReturnCode.DEVICE_ERROR);

                    // Both provider types are passed as one combined value, and the call fills in
                    // both the card info and the DLL entry.
                    if (HSSmartCardRegistryXML.SmartCardConfigXMLUtils.smartCardRegistry.GetSmartCardDLLEntryByATR(atrData, SCardInterfaceProviderType.PKCS11_WRAPPER | SCardInterfaceProviderType.CSP_PROCESSOR, out foundCardInfo, out foundDLLDesc) != CommonReturnCode.OK)
                        throw new PKCS11Exception("Unabled to find Smart Card Information and DLL Entry", PKCS11ReturnCode.GENERAL_ERROR);


                    // Each slot gets its own details object, so the entries in the list share no
                    // state.
                    thisSlot                                  = new P11SlotDetails();
                    thisSlot.clear();

                    thisSlot.slotID                           = item;
                    thisSlot.slotInfo                         = chosenSlotInfo;

                    thisSlot.tokenDetails.clear();
                    thisSlot.tokenDetails.tokenInfo           = chosenTokenInfo;
                    thisSlot.tokenDetails.cardInfo            = foundCardInfo;
                    thisSlot.tokenDetails.dllEntry            = foundDLLDesc;
                    thisSlot.tokenDetails.flags               = P11CommonContentFlags.CARD_INFO | P11CommonContentFlags.TOKEN_INFO | P11CommonContentFlags.SC_PROCESSOR_INFO;

                    thisSlot.flags                 = P11CommonContentFlags.HAS_SLOT_INFO | P11CommonContentFlags.HAS_SLOT_DETAILS | P11CommonContentFlags.HAS_TOKEN_DETAILS;

                    if (allSlots == null)
                    {
                        allSlots = new List<P11SlotDetails>();
                        allSlots.Clear();
                    }

                    allSlots.Add(thisSlot);
                }

                // A skip code from the last slot, such as a failed slot-info read, is reset to OK
                // once at least one slot was collected. With nothing collected, that code is
                // returned with a null list.
                if (allSlots != null && retCode != HSPKCS11Wrapper.PKCS11ReturnCode.OK) // Soft Error
                    retCode = PKCS11ReturnCode.OK;

            }
            catch (Exception e)
            {                
                // Any abort discards the slots collected so far.
                if (allSlots != null)
                    allSlots.Clear();

                allSlots = null;
                string errMsg = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retCode = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return (retCode);
        }

        /// <summary>
        /// Lists every slot with a token present, filling only the slot ID and slot info. No token
        /// info, ATR or registry lookups are done, so HAS_TOKEN_DETAILS is not set.
        /// </summary>
        public static PKCS11ReturnCode getAllCardReaders(PKCS11Wrapper wrapper, out List<P11SlotDetails> allSlots)
        {
            PKCS11ReturnCode         retCode        = PKCS11ReturnCode.OK;
            uint[]          slotArrayP11    = null;
            uint            slotCountP11    = 0;

            CK_SLOT_INFO chosenSlotInfo;

            P11SlotDetails thisSlot                  = null;

            allSlots = null;
            try
            {
                if (wrapper == null)
                    throw new PKCS11Exception("PKCS11 Wrapper argument is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);


                retCode = wrapper.C_GetSlotList(true, ref slotArrayP11, ref slotCountP11);
                if (retCode != HSPKCS11Wrapper.PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("C_GetSlotList failed", retCode);

                if (slotCountP11 == 0)
                    throw new PKCS11Exception("No Card Readers are attached to the system", PKCS11ReturnCode.NO_SMARTCARD_READER_PRESENT);

                foreach (uint item in slotArrayP11)
                {
                    chosenSlotInfo = new CK_SLOT_INFO();
                    // A slot whose info cannot be read is skipped, and the soft-error rule below
                    // applies to its code.
                    retCode = wrapper.C_GetSlotInfo(item, ref chosenSlotInfo);
                    if (retCode != PKCS11ReturnCode.OK)
                    {
                        _logger.Warn("C_GetSlotInfo failed to get Slot Info strucutre destails.");
                        continue;
                    }

                    thisSlot                  = new P11SlotDetails();
                    thisSlot.clear();

                    thisSlot.slotID           = item;
                    thisSlot.slotInfo         = chosenSlotInfo;
                    thisSlot.flags             = P11CommonContentFlags.HAS_SLOT_INFO | P11CommonContentFlags.HAS_SLOT_DETAILS;

                    if(allSlots == null)
                    {
                        allSlots = new List<P11SlotDetails>();
                        allSlots.Clear();
                    }

                    allSlots.Add(thisSlot);
                }

                // As in the supported-card scan, a skip code from the last slot becomes OK once
                // the list holds at least one slot.
                if (allSlots != null && retCode != HSPKCS11Wrapper.PKCS11ReturnCode.OK) // Soft Error
                    retCode = PKCS11ReturnCode.OK;                
            }
            catch (Exception e)
            {
                if (allSlots != null)
                    allSlots.Clear();

                allSlots = null;
                string errMsg = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retCode = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return (retCode);
        }

        /// <summary>
        /// Finds the slot whose trimmed description equals readerName exactly, comparing
        /// case-sensitively, and builds a P11SupportedCard for it from its slot info, token info
        /// and the given container. A reader with no matching slot yields
        /// NO_SMARTCARD_READER_PRESENT. A matching slot whose token info cannot be read aborts with
        /// that error.
        /// </summary>
        public static PKCS11ReturnCode GetP11SlotDetailsForTokenByCardReaderName(String readerName, PKCS11Wrapper wrapper, SmartCardConfigContainer scCardConfig, out P11SupportedCard outSupportedCard)
        {
            CommonReturnCode     cRes        = CommonReturnCode.OK;
            PKCS11ReturnCode     retCode        = PKCS11ReturnCode.OK;
            uint[]      slotArrayP11    = null;
            uint        slotCountP11    = 0;

            uint selectedSlot       = 0;

            CK_SLOT_INFO chosenSlotInfo;
            CK_TOKEN_INFO chosenTokenInfo;

            P11SupportedCard foundSupportedCard  = null;

            bool            foundCardReader      = false;

            try
            {
                outSupportedCard = null;

                if (String.IsNullOrWhiteSpace(readerName))
                    throw new PKCS11Exception("Smart Card Reader Name argument is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);

                if (scCardConfig == null)
                    throw new PKCS11Exception("Smart Card Configuration argument is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);

                if (wrapper == null)
                    throw new PKCS11Exception("PKCS#11 Wrapper argument is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);


                // Only slots with a token present are listed, so a reader with no card in it is
                // reported as not present.
                retCode = wrapper.C_GetSlotList(true, ref slotArrayP11, ref slotCountP11);
                if (retCode != HSPKCS11Wrapper.PKCS11ReturnCode.OK)
                    throw new PKCS11Exception("C_GetSlotList failed", retCode);

                if (slotArrayP11 == null || slotCountP11 == 0)
                    throw new PKCS11Exception("C_GetSlotList returned no active Smart Card Readers with a Smart Card present!", HSPKCS11Wrapper.PKCS11ReturnCode.SLOT_LIST_EMPTY);


                // The loop runs to the returned count, which bounds the valid entries of the
                // array.
                for (int slotIndex = 0; slotIndex < slotCountP11; slotIndex++)
                {
                    chosenSlotInfo  = new CK_SLOT_INFO();
                    retCode         = wrapper.C_GetSlotInfo(slotArrayP11[slotIndex], ref chosenSlotInfo);

                    if (retCode != HSPKCS11Wrapper.PKCS11ReturnCode.OK)
                    {
                        _logger.Warn("C_GetSlotInfo failed");
                        continue;
                    }

                    // The comparison is ordinal and case-sensitive, so the reader name must be
                    // spelt exactly as PC/SC reports it.
                    if (chosenSlotInfo.slotDescription.Trim() == readerName)
                    {
                        selectedSlot = slotArrayP11[slotIndex];

                        chosenTokenInfo  = new CK_TOKEN_INFO();
                        retCode          = wrapper.C_GetTokenInfo(selectedSlot, ref chosenTokenInfo);

                        if (retCode != HSPKCS11Wrapper.PKCS11ReturnCode.OK)
                            throw new PKCS11Exception("C_GetTokenInfo failed", retCode);


                        cRes = BuildP11SupportedCard(selectedSlot, wrapper, chosenSlotInfo, chosenTokenInfo, scCardConfig, out foundSupportedCard);
                        // The CommonReturnCode is folded into GENERAL_ERROR; only its text is
                        // kept.
                        if (cRes != CommonReturnCode.OK)
                            throw new PKCS11Exception(new CommonException("buildP11SupportedCard failed", cRes).Message, PKCS11ReturnCode.GENERAL_ERROR);

                        foundCardReader = true;
                        break;
                    }
                }

                if (foundCardReader == true)
                {                    
                    outSupportedCard = foundSupportedCard;
                    retCode = PKCS11ReturnCode.OK;
                }
                else
                {
                    // No slot matched, so the result is NO_SMARTCARD_READER_PRESENT even if every
                    // slot was readable.
                    retCode = PKCS11ReturnCode.NO_SMARTCARD_READER_PRESENT;
                }
            }
            catch (Exception e)
            {
                string errMsg = null;
                outSupportedCard = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    retCode = (e as PKCS11Exception).returnCode;
                    errMsg = "PKCS#11 Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = PKCS11ReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return (retCode);
        }

		/// <summary>
		/// Signs inData on the token with the given key and mechanism. It calls C_SignInit, then
		/// C_Sign once with no buffer to learn the signature length, and again into an array sized
		/// from that first call. outData is null on any failure.
		/// </summary>
		public static PKCS11ReturnCode signData(PKCS11Wrapper wrapper, uint session, uint hPrivateKey, ref CK_MECHANISM mechanism, byte[] inData, out byte[] outData)
		{
			PKCS11ReturnCode retCode	= PKCS11ReturnCode.OK;

			byte[]  returnSignature 	= null;
			uint    returnSignatureLen 	= 0;

            outData = null;
			
			try
			{
				if (wrapper == null)
					throw new HSPKCS11Wrapper.PKCS11Exception("The PKCS#11 Wrapper argument is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);

				if (session == 0)
					throw new HSPKCS11Wrapper.PKCS11Exception("The session argument is invalid", PKCS11ReturnCode.SESSION_HANDLE_INVALID);

				if (hPrivateKey == 0)
					throw new HSPKCS11Wrapper.PKCS11Exception("The private key handle is invalid", PKCS11ReturnCode.KEY_HANDLE_INVALID);

				if (inData == null)
					throw new HSPKCS11Wrapper.PKCS11Exception("inData argument is invalid", PKCS11ReturnCode.ARGUMENTS_BAD);


                // The mechanism is passed by reference, so it must stay valid for the whole call.
                retCode = wrapper.C_SignInit(session, ref mechanism, hPrivateKey);
                if (retCode != PKCS11ReturnCode.OK)
                    throw new HSPKCS11Wrapper.PKCS11Exception("C_SignInit failed", retCode);


                returnSignature = null;
                returnSignatureLen = 0;
                // Under PKCS#11, a length query with no output buffer does not end the signing
                // operation, so the second C_Sign continues the operation that C_SignInit started.
                retCode = wrapper.C_Sign(session, inData, (uint)inData.Length, ref returnSignature, ref returnSignatureLen);
				if (retCode != HSPKCS11Wrapper.PKCS11ReturnCode.OK)
					throw new HSPKCS11Wrapper.PKCS11Exception("C_Sign(1) failed", retCode);


                returnSignature 	= new byte[returnSignatureLen];			
                retCode = wrapper.C_Sign(session, inData, (uint)inData.Length, ref returnSignature, ref returnSignatureLen);
				if (retCode != HSPKCS11Wrapper.PKCS11ReturnCode.OK)
					throw new HSPKCS11Wrapper.PKCS11Exception("C_Sign(2) failed", retCode);


				// Assigned only after both C_Sign calls succeed; the catch resets it to null.
				outData = returnSignature;
			}
			catch (Exception e)
			{
				string errMsg = null;
                outData = null;

				if (e.GetType() == typeof(PKCS11Exception))
				{
					retCode = (e as PKCS11Exception).returnCode;
					errMsg = "PKCS#11 Exception Occurred - " + e.Message;
				}
				else
				{
					retCode = PKCS11ReturnCode.EXCEPTION_OCCURRED;
					errMsg = "Exception Occurred - " + e.Message + ".";
				}

				LogManager.GetCurrentClassLogger()?.Error(errMsg);
			}

			return( retCode );
		}
    }   
}
