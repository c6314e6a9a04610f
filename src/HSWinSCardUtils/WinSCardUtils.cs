/*
 * Two public entry points find the registry configuration for the card in a named reader: one also
 * demands a given ATR, the other accepts any registered card. Both pass through one private
 * routine. It checks its arguments and that the registry is loaded, reads the card's ATR and looks
 * the card up in the registry by that ATR. It then hands the ATR and a new SCardReaderAttribs to
 * the caller's callback, which supplies the container. Failures in that routine become
 * SCardFunctionReturnCodes values, are logged as warnings and leave the out container null, so
 * callers test the return code rather than catch.
 */
using System;
using System.Linq;
using NLog;
using HSUtils;
using HSWinSCard;
using SmartCardInfo;
using HSPKCS11Utils;

namespace HSWinSCardUtils
{
    /// <summary>
    /// Identifies the card in a reader through the registry and lets the caller's callback pick
    /// the library entry that serves it.
    /// </summary>
    public static class WinSCardUtils
    {
        /// <summary>
        /// Succeeds only when the card in the reader answers with the given ATR.
        /// </summary>
        public static SCardFunctionReturnCodes GetSmartCardConfigContainerForReaderWithSpeificSmartCardATR(string reader, byte[] atr, out SmartCardConfigContainer outSCConfigCont, OnRequiredSmartCardDetectedDelegate onRequiredSmartCardDetected)
        {
            // A null ATR is refused here, before the shared routine, because a null requiredATR
            // there means any ATR is accepted.
            if (atr == null)
            {
                outSCConfigCont = null;
                LogManager.GetCurrentClassLogger()?.Error("ATR argument is invalid");
                return (SCardFunctionReturnCodes.WINSCARD_E_INVALID_PARAMETER);
            }

            return (GetSmartCardConfigContainer(reader, atr, out outSCConfigCont, onRequiredSmartCardDetected));
        }

        /// <summary>
        /// Succeeds when the card in the reader is a registered card, whatever its ATR.
        /// </summary>
        public static SCardFunctionReturnCodes GetSmartCardConfigContainerFromSmartCardReaderWithSupportedSmartCard(string reader, out SmartCardConfigContainer outSCConfigCont, OnRequiredSmartCardDetectedDelegate onRequiredSmartCardDetected)
        {
            // Passing null as the required ATR turns the comparison off, so the registry lookup
            // alone decides.
            return (GetSmartCardConfigContainer(reader, null, out outSCConfigCont, onRequiredSmartCardDetected));
        }

        /// <summary>
        /// Reads the reader's ATR (compared with requiredATR when given), finds the card in the
        /// registry, calls the callback with the reader's SCardReaderAttribs and returns the
        /// callback's container with those attribs in its tag.
        /// </summary>
        private static SCardFunctionReturnCodes GetSmartCardConfigContainer(string reader, byte[] requiredATR, out SmartCardConfigContainer outSCConfigCont, OnRequiredSmartCardDetectedDelegate onRequiredSmartCardDetected)
        {
            SCardFunctionReturnCodes    retCode     = SCardFunctionReturnCodes.OK;
            SmartCardInfoAssociation    scardAssoc  = null;
            SmartCardConfigContainer    scConfig    = null;
            byte[]                      atrData     = null;
            uint                        atrLen      = 0;

            // Cleared first so the out parameter is null on every failing path, including the
            // argument checks below.
            outSCConfigCont = null;

            try
            {
                if (string.IsNullOrEmpty(reader))
                    throw new SCardException("Reader name argument is invalid", SCardFunctionReturnCodes.WINSCARD_E_INVALID_PARAMETER);

                if (onRequiredSmartCardDetected == null)
                    throw new SCardException("onRequiredSmartCardDetected delegate is invalid", SCardFunctionReturnCodes.WINSCARD_E_INVALID_PARAMETER);

                // The registry is static and shared; it has to be loaded before this call,
                // otherwise the call fails here with WINSCARD_F_INTERNAL_ERROR.
                if (HSSmartCardRegistryXML.SmartCardConfigXMLUtils.smartCardRegistry == null)
                    throw new SCardException("Smart Card Registry has not been initialized", SCardFunctionReturnCodes.WINSCARD_F_INTERNAL_ERROR);

                retCode = WinSCard.GetSmartCardATR(reader, out atrData, out atrLen);
                if (retCode != SCardFunctionReturnCodes.OK)
                    throw new SCardException("GetSmartCardATR failed for reader '" + reader + "'", retCode);

                // A byte-for-byte comparison in which length and content must both agree; for
                // example, an 18-byte required ATR never matches a 19-byte card ATR, even as a
                // prefix.
                if (requiredATR != null && atrData.AsSpan().SequenceEqual(requiredATR) == false)
                    throw new SCardException("The card in reader '" + reader + "' does not have the required ATR", SCardFunctionReturnCodes.SCARD_E_CARD_UNSUPPORTED);

                // The lookup uses the ATR actually read, so when requiredATR is given the card
                // must both match it and be registered.
                if (HSSmartCardRegistryXML.SmartCardConfigXMLUtils.smartCardRegistry.GetSmartCardInfoAssociationByATR(atrData, out scardAssoc) != CommonReturnCode.OK)
                    throw new SCardException("The card in reader '" + reader + "' is not in the Smart Card Registry", SCardFunctionReturnCodes.SCARD_E_CARD_UNSUPPORTED);

                SCardReaderAttribs attribs = new SCardReaderAttribs { CardInfo = scardAssoc.SmartCardInformation, CardReaderName = reader };

                // The callback gets the raw ATR and the attribs and picks the library entry that
                // serves the card; a non-OK code from it is passed back unchanged.
                retCode = onRequiredSmartCardDetected(atrData, attribs, out scConfig);
                if (retCode != SCardFunctionReturnCodes.OK)
                    throw new SCardException("onRequiredSmartCardDetected failed for reader '" + reader + "'", retCode);

                // An OK return with no container is still treated as a failure, so callers never
                // get success with a null container.
                if (scConfig == null)
                    throw new SCardException("onRequiredSmartCardDetected returned no Smart Card Config Container", SCardFunctionReturnCodes.WINSCARD_E_UNEXPECTED);

                // The attribs go into the container's tag so later users of the container can tell
                // which reader and card it came from.
                scConfig.tag = attribs;
                outSCConfigCont = scConfig;
            }
            catch (Exception e)
            {
                string errMsg = null;
                outSCConfigCont = null;

                // Only an exact SCardException keeps its own code; a derived type or any other
                // exception is reported as WINSCARD_E_UNEXPECTED.
                if (e.GetType() == typeof(SCardException))
                {
                    retCode = (e as SCardException).returnCode;
                    errMsg = "SCard Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = SCardFunctionReturnCodes.WINSCARD_E_UNEXPECTED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Warn(errMsg);
            }

            return (retCode);
        }
    }
}
