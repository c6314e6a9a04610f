namespace HSUtils
{
    /// <summary>
    /// Return codes shared by the utility, registry and processor layers. PKCS#11 results are mapped
    /// onto the PKCS11_* names by PKCS11Utilities.PKCS11ReturnCodeToCommonReturnCode.
    /// </summary>
    public enum CommonReturnCode
    {
        OK = 0,

        ARGUMENTS_BAD,

        GeneralError,

        EXCEPTION_OCCURRED,

        NOT_FOUND,

        NO_DATA_AVAIL,

        PKCS11_PIN_INCORRECT,

        PKCS11_PIN_LOCKED,

        PKCS11_KEY_NOT_EXIST,

        PKCS11_RN_HASH_NOT_RECOGNISED,

        PKCS11_DEVICE_MEMORY,

        PKCS11_OBJECT_NOT_FOUND,

        PKCS11_FUNCTION_FAILED
    }
}
