using System;

namespace SmartCardAccessProviders
{
    /// <summary>
    /// How a card is accessed: a PKCS#11 library, a content processor, or the class library's
    /// own PKCS#11 smart card access. Bits, so lookups can ask for several.
    /// </summary>
    [Flags]
    public enum SCardInterfaceProviderType : uint
    {
        PKCS11_WRAPPER  = 0x01,
        CSP_PROCESSOR   = 0x02,
        CL_PKCS11_SCARD = 0x04
    }
}
