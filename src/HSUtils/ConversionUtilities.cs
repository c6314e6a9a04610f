using System;
using System.Runtime.InteropServices;

namespace HSUtils
{
    public static class ConversionUtilities
    {
        /// <summary>
        /// Managed copy of len bytes at ptr; an empty array for a null pointer or a length of 0.
        /// </summary>
        public static byte[] IntPtrToByteArray(this IntPtr ptr, int len)
        {
            if (ptr == IntPtr.Zero || len <= 0)
                return (new byte[0]);

            byte[] data = new byte[len];
            Marshal.Copy(ptr, data, 0, len);

            return (data);
        }

        /// <summary>
        /// Upper-case hex pairs joined by separator, for example "0A:1B" with ":".
        /// </summary>
        public static string ByteArrayToHexString(byte[] data, string separator)
        {
            if (data == null)
                return (string.Empty);

            return (BitConverter.ToString(data).Replace("-", separator ?? string.Empty));
        }

        /// <summary>
        /// Decodes Base64 text; null when the text is not valid Base64.
        /// </summary>
        public static byte[] Base64StringToBytes(string base64Data)
        {
            try
            {
                return (Convert.FromBase64String(base64Data));
            }
            catch (Exception)
            {
                return (null);
            }
        }
    }
}
