using System;

namespace HSPKCS11Wrapper
{
    /// <summary>
    /// Return codes of the wrapper and of the code above it. CKR_* names carry their PKCS#11 values;
    /// the short and friendly names are aliases of the same codes. Codes that PKCS#11 does not define
    /// live in the vendor range (CKR_VENDOR_DEFINED + 1000 + n).
    /// </summary>
    public enum PKCS11ReturnCode : uint
    {
        CKR_OK                          = 0x00000000,
        OK                              = CKR_OK,
        CANCEL                          = 0x00000001,
        HOST_MEMORY                     = 0x00000002,
        CKR_GENERAL_ERROR               = 0x00000005,
        GENERAL_ERROR                   = CKR_GENERAL_ERROR,
        GeneralError                    = CKR_GENERAL_ERROR,
        FUNCTION_FAILED                 = 0x00000006,
        CKR_ARGUMENTS_BAD               = 0x00000007,
        ARGUMENTS_BAD                   = CKR_ARGUMENTS_BAD,
        InvalidArguments                = CKR_ARGUMENTS_BAD,
        ATTRIBUTE_VALUE_INVALID         = 0x00000013,
        CKR_DATA_INVALID                = 0x00000020,
        DEVICE_ERROR                    = 0x00000030,
        CommunicationError              = DEVICE_ERROR,
        DEVICE_MEMORY                   = 0x00000031,
        CKR_FUNCTION_CANCELED           = 0x00000050,
        KEY_HANDLE_INVALID              = 0x00000060,
        KEY_SIZE_RANGE                  = 0x00000062,
        CKR_MECHANISM_INVALID           = 0x00000070,
        CKR_OBJECT_HANDLE_INVALID       = 0x00000082,
        OBJECT_HANDLE_INVALID           = CKR_OBJECT_HANDLE_INVALID,
        OPERATION_NOT_INITIALIZED       = 0x00000091,
        CKR_PIN_INCORRECT               = 0x000000A0,
        PIN_INCORRECT                   = CKR_PIN_INCORRECT,
        InvalidPin                      = CKR_PIN_INCORRECT,
        CKR_PIN_LOCKED                  = 0x000000A4,
        PIN_LOCKED                      = CKR_PIN_LOCKED,
        CKR_SESSION_HANDLE_INVALID      = 0x000000B3,
        SESSION_HANDLE_INVALID          = CKR_SESSION_HANDLE_INVALID,
        InvalidSession                  = CKR_SESSION_HANDLE_INVALID,
        TOKEN_NOT_PRESENT               = 0x000000E0,
        TOKEN_NOT_RECOGNIZED            = 0x000000E1,
        CKR_USER_ALREADY_LOGGED_IN      = 0x00000100,
        CKR_USER_NOT_LOGGED_IN          = 0x00000101,
        CKR_BUFFER_TOO_SMALL            = 0x00000150,
        CKR_CRYPTOKI_NOT_INITIALIZED    = 0x00000190,
        CKR_CRYPTOKI_ALREADY_INITIALIZED = 0x00000191,

        // Vendor-defined codes (CKR_VENDOR_DEFINED = 0x80000000).
        /// <summary>Nothing found on the card ("card empty"); benign for the content searches.</summary>
        KEY_NOT_EXIST                   = 0x800003E8,
        CKR_ARGUMENTS_BAD_DATA          = KEY_NOT_EXIST,
        /// <summary>An enumeration or lookup found no matching object.</summary>
        OBJECT_NOT_FOUND                = 0x800003E9,
        PKCS11ItemNotFound              = OBJECT_NOT_FOUND,
        CKR_NO_OBJECTS_FOUND            = OBJECT_NOT_FOUND,
        EXCEPTION_OCCURRED              = 0x800003EA,
        CRYPTOAPI_FAILED                = 0x800003EB,
        OPTION_INVALID                  = 0x800003EC,
        NO_SMARTCARD_READER_PRESENT     = 0x800003ED,
        FUNCTION_NOT_IMPLEMENTED        = 0x800003EE,
        SLOT_LIST_EMPTY                 = 0x800003EF,
        CKR_ARGUMENTS_BAD_ID            = 0x800003F0,
        CKR_ARGUMENTS_BAD_INVALID_LABEL = 0x800003F1,
        PKCS11NotLoaded                 = 0x800003F2,
        // 0x800003F3 is PKCS11ObjectContainer's ATTRIBUTE_NOT_FOUND literal and stays unnamed here.
        PKCS11ItemHiddenFromEnumeration = 0x800003F4,
        CKR_INITIALIZATION_FAILED       = 0x800003F5,
        RSA_PKCS_PARAMS_INVALID         = 0x800003F6,
    }

    /// <summary>
    /// Exception carrying a PKCS11ReturnCode; the message ends with the code.
    /// </summary>
    public class PKCS11Exception : Exception
    {
        private readonly PKCS11ReturnCode _returnCode;

        public PKCS11Exception(string message, PKCS11ReturnCode code)
            : base(message + " [" + PKCS11.ErrorString(code) + "]")
        {
            _returnCode = code;
        }

        public PKCS11ReturnCode returnCode
        {
            get { return _returnCode; }
        }
    }
}
