using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace HSUtils
{
    public static class Utilities
    {
        /// <summary>
        /// Hex dump, 16 bytes a line: offset, hex bytes, then the printable ASCII characters ('.'
        /// for the rest). A non-null linePrefix starts every line.
        /// </summary>
        public static string DumpHexWithAscii(byte[] data, int length, string linePrefix)
        {
            StringBuilder sb = new StringBuilder();

            if (data == null)
                return (string.Empty);

            length = Math.Min(length, data.Length);

            for (int offset = 0; offset < length; offset += 16)
            {
                int count = Math.Min(16, length - offset);

                if (linePrefix != null)
                    sb.Append(linePrefix);

                sb.Append(offset.ToString("X4")).Append(": ");

                for (int i = 0; i < 16; i++)
                    sb.Append(i < count ? data[offset + i].ToString("X2") + " " : "   ");

                sb.Append(' ');

                for (int i = 0; i < count; i++)
                {
                    byte b = data[offset + i];
                    sb.Append((b >= 0x20 && b < 0x7F) ? (char)b : '.');
                }

                sb.Append('\n');
            }

            return (sb.ToString());
        }

        /// <summary>
        /// The member name of an enumeration value. A value that names no member is shown as the
        /// names of its set single-bit members joined by " | ", plus any remaining bits in hex.
        /// </summary>
        public static string enumerationToString(this Enum value)
        {
            if (value == null)
                return (string.Empty);

            Type type = value.GetType();

            if (Enum.IsDefined(type, value))
                return (value.ToString());

            ulong bits = ToBits(value);
            ulong covered = 0;
            List<string> names = new List<string>();

            foreach (Enum member in Enum.GetValues(type))
            {
                ulong memberBits = ToBits(member);

                // Only single-bit members, and each bit once (aliases share a value).
                if (memberBits == 0 || (memberBits & (memberBits - 1)) != 0 || (covered & memberBits) != 0)
                    continue;

                if ((bits & memberBits) == memberBits)
                {
                    names.Add(Enum.GetName(type, member));
                    covered |= memberBits;
                }
            }

            if ((bits & ~covered) != 0)
                names.Add("0x" + (bits & ~covered).ToString("X"));

            return (string.Join(" | ", names));
        }

        private static ulong ToBits(Enum value)
        {
            if (Type.GetTypeCode(Enum.GetUnderlyingType(value.GetType())) == TypeCode.UInt64)
                return (Convert.ToUInt64(value));

            return (unchecked((ulong)Convert.ToInt64(value)));
        }

        /// <summary>
        /// The last error code set by a CryptoAPI call on this thread.
        /// </summary>
        public static int GetLastError()
        {
            return (Marshal.GetLastPInvokeError());
        }

        /// <summary>
        /// The error code in hex with its text.
        /// </summary>
        public static string GetLastErrorMessage(int errorCode)
        {
            string text;

            switch (unchecked((uint)errorCode))
            {
                case 0x00000000: text = "The operation completed successfully"; break;
                case 0x000000EA: text = "More data is available (ERROR_MORE_DATA)"; break;
                case 0x80070057: text = "The parameter is incorrect (E_INVALIDARG)"; break;
                case 0x80092002: text = "An error occurred during encode or decode operation (CRYPT_E_BAD_ENCODE)"; break;
                case 0x80092023: text = "The string contains an invalid X500 name attribute key, oid, value or delimiter (CRYPT_E_INVALID_X500_STRING)"; break;
                case 0x80093102: text = "ASN1 unexpected end of data (CRYPT_E_ASN1_EOD)"; break;
                case 0x8009310B: text = "ASN1 bad tag value met (CRYPT_E_ASN1_BADTAG)"; break;
                default: text = Marshal.GetPInvokeErrorMessage(errorCode); break;
            }

            return ("0x" + errorCode.ToString("X8") + " - " + text);
        }
    }
}
