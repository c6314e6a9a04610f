/*
 * Declares callback signatures for the PKCS#11 and smart-card code, each returning a status code.
 * The session-action callback can replace the session handle through ref. The object-detected
 * callbacks set a P11ObjectDetectedResult, and the extended form may also change the object
 * container and addObject flag.
 */
using HSPKCS11Wrapper;
using HSWinSCard;
using SmartCardInfo;

namespace HSPKCS11Utils
{
    public delegate PKCS11ReturnCode onCreatePKCS11WrapperDelegate(out PKCS11Wrapper outActiveWrapper);

    public delegate PKCS11ReturnCode P11SessionActionDelegate(P11ActionRequestResponse options, P11SupportedCard supportedCard, ref uint session, object arguments);

    public delegate PKCS11ReturnCode onObjectDetectedDelegate(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, uint hObject, ref P11ObjectDetectedResult result);

    public delegate PKCS11ReturnCode onObjectDetectedExDelegate(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, ref PKCS11ObjectContainer objCont, ref bool addObject, ref P11ObjectDetectedResult result);

    /// <summary>
    /// Card-detected callback: picks the registry entry for the card found in a reader.
    /// </summary>
    public delegate SCardFunctionReturnCodes OnRequiredSmartCardDetectedDelegate(byte[] ATR, SCardReaderAttribs attribs, out SmartCardConfigContainer outSCConfigCont);


}
