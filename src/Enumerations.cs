/*
 * Defines option values shared by the PKCS#11 helpers. These are bit-flag sets for session actions
 * and for requested slot, token and card content, ordered choices for slot selection, key size and
 * key-pair role, and combined search and enumeration codes. Several members alias another member's
 * value, so a switch cannot list both and ToString may return either name.
 */
using HSPKCS11Wrapper;
using HSSmartCardRegistryXML;
using HSUtils;
using System.Runtime.Serialization.Json;

namespace HSPKCS11Utils
{
    #region Bitmask operators

    /// <summary>
    /// Supported pkcs#11 actions: Add more as needed by processor.
    /// </summary>
    public enum P11ActionFlags : uint
    {
        /// <summary>
        /// Powers of two, so several actions can be OR-ed into one request; NONE (0) means no
        /// action.
        /// </summary>
        NONE = 0,
        INITIALIZE = 0x00000001,
        FINALIZE = 0x00000002,
        CREATE_SESSION = 0x00000004,
        DESTROY_SESSION = 0x00000008,
        LOG_IN = 0x00000010,
        LOG_OUT = 0x00000020
    }

    /// <summary>
    /// Available target slot options
    /// </summary>
    public enum P11ActionSlotOptions : uint
    {
        UNKNOWN,
        FIRST_READER_WITH_ANY_SUPPORTED_CARD,
        FIRST_READER_WITH_SUPPORTED_CARD,
        FIRST_READER_WITH_SUPPORTED_SERIES,
        READER_BY_NAME,
        SLOT_DETAILS
    }

    /// <summary>
    /// Bit flags. HAS_SLOT_INFO, HAS_SLOT_DETAILS, HAS_TOKEN_DETAILS and SC_PROCESSOR_INFO reuse
    /// the bits of SLOT_INFO, SLOT_DETAILS, TOKEN_DETAILS and CARD_DLL, so testing one also matches
    /// its twin.
    /// </summary>
    public enum P11CommonContentFlags : uint
    {
        NONE = 0x00000000,
        SLOT_INFO = 0x00000001,
        TOKEN_INFO = 0x00000002,
        SLOT_ID = 0x00000004,
        WRAPPER = 0x00000008,
        SLOT_DETAILS = 0x00000010,
        TOKEN_DETAILS = 0x00000020,
        CARD_INFO = 0x00000040,
        CARD_DLL = 0x00000080,
        CSP_PROCESSOR = 0x00000100,
        HAS_SLOT_INFO = SLOT_INFO,
        HAS_SLOT_DETAILS = SLOT_DETAILS,
        HAS_TOKEN_DETAILS = TOKEN_DETAILS,
        SC_PROCESSOR_INFO = CARD_DLL,
        HAS_CARD_DETAILS = 0x00000200,
        SUPPORTED_CARD_INFO = 0x00000400
    }

    #endregion Bitmask operators

    public enum P11ATTRIBVALSRCH
    {
        UNKOWN = 0,

        NONE = UNKOWN,

        PARTIAL = 1,

        FULL = 2
    }


    public enum P11CONTENTSRCH
    {
        UNKNOWN = 0,

        NONE = UNKNOWN,

        /// <summary>
        /// The low three bits hold one search mode as a number, not as flags. SRCH_ALL (3) has the
        /// same bits as SRCH_FIRST | SRCH_FIRST_PARTIAL, so read the mode with SRCH_MASK and
        /// compare for equality.
        /// </summary>
        SRCH_FIRST = 0x00000001,

        SRCH_FIRST_PARTIAL = 0x00000002,

        SRCH_ALL = 0x00000003,

        SRCH_ALL_PARTIAL = 0x00000004,

        SRCH_EXACT_MATCH = SRCH_ALL,

        SRCH_PARTIAL = SRCH_ALL_PARTIAL,

        GET_PUBLIC_KEY = 0x00000010,

        GET_PRIVATE_KEY = 0x00000020,

        /// <summary>
        /// GET_KEYPAIR is GET_PUBLIC_KEY | GET_PRIVATE_KEY (0x10 | 0x20), and GET_ALL_CONTENT adds
        /// GET_CERTIFICATE (0x30 | 0x80 = 0xB0).
        /// </summary>
        GET_KEYPAIR = 0x00000030,

        GET_CERTIFICATE = 0x00000080,

        GET_ALL_CONTENT = 0x000000B0,

        FILTER_CONTENT = 0x00000100,

        SRCH_MASK = 0x00000007,

        /// <summary>
        /// Clears the mode bits; the unchecked cast is needed because 0xFFFFFFF0 exceeds
        /// int.MaxValue. For example, SRCH_ALL_PARTIAL | GET_CERTIFICATE = 0x84 splits into mode
        /// 0x84 &amp; 0x7 = 4 and content 0x84 &amp; GET_CONTENT_MASK = 0x80.
        /// </summary>
        GET_CONTENT_MASK = unchecked((int)0xFFFFFFF0)
    }


    public enum P11CSRFormat
    {
        RAWBASE64,

        FORMATTED
    }

    public enum P11ContentEntryFlags
    {
        UNKNOWN = 0,

        CONTAINER = 0x00000001,

        PUBLIC_KEY = 0x00000002,

        PRIVATE_KEY = 0x00000004,

        CERTIFICATE = 0x00000008
    }

    public enum P11ENDIANTYPE
    {
        UNKNOWN = 0,

        BIG_ENDIAN = 1,

        LITTLE_ENDIAN = 2,

        CLIB_NATIVE_ENDIAN = 3
    }

    public enum P11KeyPairSize : uint
    {
        UNKNOWN = 0,

        KeySize1024Bit = 1024,

        KeySize2048Bit = 2048,

        KeySize4096Bit = 4096
    }

    public enum P11KeyPairType
    {
        UNKNOWN,

        AUTHENTICATION,

        SIGNATURE,

        P11_KEY_PAIR_TYPE_UNKNOWN = UNKNOWN
    }

    /// <summary>
    /// A static class of constants, because an enum member cannot hold a CK_KEY_TYPE value; both
    /// constants equal CK_KEY_TYPE.NA_KEY.
    /// </summary>
    public static class P11KeyType
    {
        public const CK_KEY_TYPE UNKNOWN = CK_KEY_TYPE.NA_KEY;

        public const CK_KEY_TYPE P11_KEY_TYPE_UNKNOWN = CK_KEY_TYPE.NA_KEY;
    }

    /// <summary>
    /// Bit flags. CONTINUE_UNTIL_END and PUBLIC_PRIVATE_KEYS both read every attribute.
    /// </summary>
    public enum P11ENUMERATE
    {
        UNKNOWN = 0,

        ALL_CLASS_OBJECTS = 0x00000001,

        ALL_CLASS_OBJECTS_AND_ATTRIBUTES = 0x00000002,

        CONTINUE_UNTIL_END = 0x00000004 | ALL_CLASS_OBJECTS_AND_ATTRIBUTES,

        PUBLIC_PRIVATE_KEYS = 0x00000008 | ALL_CLASS_OBJECTS_AND_ATTRIBUTES
    }

    public enum P11ATTRIBSRCH
    {
        OPTION_NONE = 0,

        OPTION_EXPECTEDCOUNT = 0x00000001,

        OPTION_ANYCOUNT = 0x00000002,

        ATTRIB_ALL_EXPECTED = OPTION_EXPECTEDCOUNT
    }

    public enum P11ObjectDetectedResult
    {
        UNKNOWN = -1,

        CONTINUE = 0,

        END_SEARCH_OK = 1,

        END_SEARCH_FAIL = 2
    }

    public enum PKCS11OberthurApplets
    {
        [StringValue("unknown")]
        UKNOWN,

        [StringValue("GarradexAgileMode")]
        AGILE,

        [StringValue("GarradexCompatibleMode")]
        COMPATIBILITY
    }
}
