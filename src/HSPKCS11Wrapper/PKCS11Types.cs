/*
 * Managed counterparts of the PKCS#11 constants and structures that PKCS11Wrapper exchanges with
 * the module, with CK_ULONG fields and enums held as uint. The enum values are passed to the
 * module unchanged, and the wrapper copies the structures to and from native layouts. CK_ATTRIBUTE
 * carries a pointer to unmanaged memory that its owner must free, and CK_ATTRIBUTE_CLASS can hand
 * out that same pointer. PKCS11 supplies the error text used in PKCS11Exception messages, plus
 * console dumps of slot, token and attribute data.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace HSPKCS11Wrapper
{
    /// <summary>Attribute types (CKA_*), PKCS#11 values.</summary>
    public enum CK_ATTRIBUTE_TYPE : uint
    {
        /// <summary>
        /// These values are sent to the module as they stand, so each must keep its PKCS#11 number.
        /// </summary>
        CKA_CLASS               = 0x000,
        CKA_TOKEN               = 0x001,
        CKA_PRIVATE             = 0x002,
        CKA_LABEL               = 0x003,
        CKA_VALUE               = 0x011,
        CKA_CERTIFICATE_TYPE    = 0x080,
        CKA_ISSUER              = 0x081,
        CKA_SERIAL_NUMBER       = 0x082,
        CKA_KEY_TYPE            = 0x100,
        CKA_SUBJECT             = 0x101,
        CKA_ID                  = 0x102,
        CKA_ENCRYPT             = 0x104,
        CKA_DECRYPT             = 0x105,
        CKA_SIGN                = 0x108,
        CKA_VERIFY              = 0x10A,
        CKA_MODULUS             = 0x120,
        CKA_MODULUS_BITS        = 0x121,
        CKA_PUBLIC_EXPONENT     = 0x122,
        CKA_MODIFIABLE          = 0x170,
    }

    /// <summary>Object classes (CKO_*).</summary>
    public enum CK_OBJECT : uint
    {
        CKO_DATA                = 0,
        CKO_CERTIFICATE         = 1,
        CKO_PUBLIC_KEY          = 2,
        CKO_PRIVATE_KEY         = 3,
        CKO_SECRET_KEY          = 4,
        CKO_HW_FEATURE          = 5,
        CKO_DOMAIN_PARAMETERS   = 6,
        CKO_MECHANISM           = 7,
    }

    /// <summary>User types (CKU_*). PKCSNULLPIN (no PIN given) is sent as CKU_USER;
    /// UNAVAILABLE_INFORMATION marks "not set".</summary>
    public enum CK_USER_TYPE : uint
    {
        CKU_SO                  = 0,
        CKU_USER                = 1,
        /// <summary>
        /// C_Login replaces this value with CKU_USER before the call, so it never reaches the
        /// module.
        /// </summary>
        PKCSNULLPIN             = 0x80000001,
        /// <summary>
        /// 0xFFFFFFFF is what a CK_ULONG of all ones becomes once the wrapper cuts it to uint.
        /// </summary>
        UNAVAILABLE_INFORMATION = 0xFFFFFFFF,
    }

    /// <summary>Mechanisms (CKM_*). NA_MECHANISM / CKM_NOT_DEFINED mark "no mechanism chosen".</summary>
    public enum CK_MECHANISM_TYPE : uint
    {
        CKM_RSA_PKCS_KEY_PAIR_GEN = 0x000,
        CKM_RSA_PKCS            = 0x001,
        CKM_SHA1_RSA_PKCS       = 0x006,
        CKM_SHA256_RSA_PKCS     = 0x040,
        /// <summary>
        /// clear() sets this value, so after a reset it also means that no mechanism is chosen.
        /// </summary>
        CKM_NOT_DEFINED         = 0xFFFFFFFF,
        NA_MECHANISM            = CKM_NOT_DEFINED,
    }

    /// <summary>Key types (CKK_*). NA_KEY marks "not set".</summary>
    public enum CK_KEY_TYPE : uint
    {
        CKK_RSA                 = 0,
        NA_KEY                  = 0xFFFFFFFF,
    }

    /// <summary>Session states (CKS_*).</summary>
    public enum CK_STATE : uint
    {
        CKS_RO_PUBLIC_SESSION   = 0,
        CKS_RO_USER_FUNCTIONS   = 1,
        CKS_RW_PUBLIC_SESSION   = 2,
        CKS_RW_USER_FUNCTIONS   = 3,
        CKS_RW_SO_FUNCTIONS     = 4,
    }

    /// <summary>Session flags for C_OpenSession.</summary>
    [Flags]
    public enum CK_FLAGS : uint
    {
        /// <summary>
        /// PKCS#11 requires CKF_SERIAL_SESSION in every C_OpenSession; CKF_RW_SESSION is needed for
        /// sessions that create or destroy token objects.
        /// </summary>
        CKF_RW_SESSION          = 0x2,
        CKF_SERIAL_SESSION      = 0x4,
    }

    /// <summary>
    /// One attribute: pValue points to unmanaged memory owned by whoever filled it.
    /// </summary>
    public struct CK_ATTRIBUTE
    {
        public CK_ATTRIBUTE_TYPE type;
        public IntPtr pValue;
        /// <summary>
        /// After a C_GetAttributeValue for an attribute the module cannot give, this holds
        /// 0xFFFFFFFF.
        /// </summary>
        public uint ulValueLen;

        /// <summary>Forgets the value (does not free it).</summary>
        public void clearValue()
        {
            // The caller must free pValue first, as destroyAttributes does, or the memory is lost.
            pValue = IntPtr.Zero;
            ulValueLen = 0;
        }
    }

    /// <summary>
    /// Attribute held by PKCS11ObjectContainer; toStruct shares the value pointer.
    /// </summary>
    public class CK_ATTRIBUTE_CLASS
    {
        public CK_ATTRIBUTE_TYPE type;
        public IntPtr pValue = IntPtr.Zero;
        public uint ulValueLen;

        public PKCS11ReturnCode toStruct(out CK_ATTRIBUTE? attrib)
        {
            // The struct and this object then point at the same memory, so it may be freed through
            // only one of them.
            attrib = new CK_ATTRIBUTE { type = type, pValue = pValue, ulValueLen = ulValueLen };
            return PKCS11ReturnCode.CKR_OK;
        }
    }

    /// <summary>Mechanism; exactly three fields.</summary>
    public struct CK_MECHANISM
    {
        public CK_MECHANISM_TYPE mechanism;
        /// <summary>
        /// Passed to the module unchanged; the caller keeps the parameter memory alive for the
        /// duration of the call.
        /// </summary>
        public IntPtr pParameter;
        public uint ulParameterLen;

        public void clear()
        {
            mechanism = CK_MECHANISM_TYPE.CKM_NOT_DEFINED;
            pParameter = IntPtr.Zero;
            ulParameterLen = 0;
        }
    }

    public struct CK_VERSION
    {
        public byte major;
        public byte minor;

        /// <summary>
        /// Prints major.minor; for example, major 2 and minor 40 give "2.40".
        /// </summary>
        public override string ToString() { return major + "." + minor; }
    }

    /// <summary>Slot information; the strings keep PKCS#11's blank padding.</summary>
    public struct CK_SLOT_INFO
    {
        /// <summary>
        /// The wrapper strips only trailing NUL bytes, so the blank padding stays; the dump methods
        /// trim it.
        /// </summary>
        public string slotDescription;
        public string manufacturerID;
        public uint flags;
        public CK_VERSION hardwareVersion;
        public CK_VERSION firmwareVersion;

        public void clear()
        {
            slotDescription = string.Empty;
            manufacturerID = string.Empty;
            flags = 0;
            hardwareVersion = default;
            firmwareVersion = default;
        }
    }

    /// <summary>Token information; the strings keep PKCS#11's blank padding.</summary>
    public struct CK_TOKEN_INFO
    {
        public string label;
        public string manufacturerID;
        public string model;
        public string serialNumber;
        public uint flags;
        public uint ulMaxPinLen;
        public uint ulMinPinLen;
        public CK_VERSION hardwareVersion;
        public CK_VERSION firmwareVersion;

        public void clear()
        {
            label = manufacturerID = model = serialNumber = string.Empty;
            flags = ulMaxPinLen = ulMinPinLen = 0;
            // Both versions become 0.0.
            hardwareVersion = firmwareVersion = default;
        }
    }

    public struct CK_SESSION_INFO
    {
        public uint slotID;
        public CK_STATE state;
        public uint flags;
        public uint ulDeviceError;
    }

    /// <summary>
    /// C_Initialize arguments: no mutex callbacks, the flags given (default CKF_OS_LOCKING_OK).
    /// Passing null to C_Initialize passes NULL to the module.
    /// </summary>
    public class CK_C_INITIALIZE_ARGS
    {
        /// <summary>
        /// PKCS#11 flag telling the module it may use the operating system's locking.
        /// </summary>
        public const uint CKF_OS_LOCKING_OK = 0x2;

        /// <summary>
        /// Used only when an instance is passed to C_Initialize; the other fields of the native
        /// arguments stay zero.
        /// </summary>
        public uint flags = CKF_OS_LOCKING_OK;
    }

    /// <summary>OIDs used with the token's keys.</summary>
    public static class PKCS11Crypt
    {
        public const string szOID_RSA_RSA = "1.2.840.113549.1.1.1";
    }

    /// <summary>
    /// Error text and console dumps of the PKCS#11 structures.
    /// </summary>
    public static class PKCS11
    {
        /// <summary>"NAME (0xVALUE)"; of aliases the CKR_ name is preferred (for vendor codes the other name).</summary>
        public static string ErrorString(PKCS11ReturnCode code)
        {
            string name = null;
            foreach (string n in Enum.GetNames(typeof(PKCS11ReturnCode)))
            {
                // The first matching name is kept, and a later alias replaces it only when it fits
                // the preference: a CKR_ prefix for codes below 0x80000000, no prefix above. For
                // 0xA0 the result is CKR_PIN_INCORRECT whatever order the aliases come in; a
                // standard code with no CKR_ alias, such as 0x30, keeps its first match.
                if ((PKCS11ReturnCode)Enum.Parse(typeof(PKCS11ReturnCode), n) == code && (name == null || n.StartsWith("CKR_") == ((uint)code < 0x80000000)))
                    name = n;
            }
            // A value with no name gives, for example, "UNKNOWN (0x00012345)".
            return (name ?? "UNKNOWN") + string.Format(" (0x{0:X8})", (uint)code);
        }

        /// <summary>Every object class, the default filter of the enumerations.</summary>
        public static CK_OBJECT[] getAllClassObjects()
        {
            // Enum.GetValues returns all eight classes ordered by value, with CKO_DATA first.
            return (CK_OBJECT[])Enum.GetValues(typeof(CK_OBJECT));
        }

        public static void dump_SLOT_INFO(ref CK_SLOT_INFO info)
        {
            Console.WriteLine("[CK_SLOT_INFO]");
            Console.WriteLine("    Description:  " + info.slotDescription?.Trim());
            Console.WriteLine("    Manufacturer: " + info.manufacturerID?.Trim());
            Console.WriteLine(string.Format("    Flags:        0x{0:X8}", info.flags));
            Console.WriteLine("    Hardware:     " + info.hardwareVersion + "  Firmware: " + info.firmwareVersion);
        }

        public static void dump_TOKEN_INFO(ref CK_TOKEN_INFO info)
        {
            Console.WriteLine("[CK_TOKEN_INFO]");
            Console.WriteLine("    Label:        " + info.label?.Trim());
            Console.WriteLine("    Manufacturer: " + info.manufacturerID?.Trim());
            Console.WriteLine("    Model:        " + info.model?.Trim());
            Console.WriteLine("    Serial:       " + info.serialNumber?.Trim());
            Console.WriteLine(string.Format("    Flags:        0x{0:X8}", info.flags));
            Console.WriteLine(string.Format("    PIN length:   {0}..{1}", info.ulMinPinLen, info.ulMaxPinLen));
            Console.WriteLine("    Hardware:     " + info.hardwareVersion + "  Firmware: " + info.firmwareVersion);
        }

        public static void dump_ATTRIBUTES(ref List<CK_ATTRIBUTE> attribs)
        {
            if (attribs == null)
                return;

            foreach (CK_ATTRIBUTE a in attribs)
            {
                StringBuilder hex = new StringBuilder();
                // An entry without a value prints an empty hex field; otherwise ulValueLen bytes
                // are read from pValue and shown as upper-case hex.
                if (a.pValue != IntPtr.Zero)
                {
                    byte[] val = new byte[a.ulValueLen];
                    System.Runtime.InteropServices.Marshal.Copy(a.pValue, val, 0, val.Length);
                    hex.Append(Convert.ToHexString(val));
                }
                Console.WriteLine(string.Format("    {0,-22} len {1,5}: {2}", a.type, a.ulValueLen, hex));
            }
        }
    }
}
