using System;

namespace HSASN1DERUtils
{
    public enum ASN1ReturnCode
    {
        OK = 0,

        ARGUMENTS_BAD,

        TYPE_NOT_SUPPORTED,

        EXCEPTION_OCCURRED
    }

    /// <summary>
    /// Universal ASN.1 tags (the identifier octet as written in DER).
    /// </summary>
    public enum ASN1TYPE : byte
    {
        BOOLEAN = 0x01,

        INTEGER = 0x02,

        BIT_STRING = 0x03,

        OCTET_STRING = 0x04,

        NULL = 0x05,

        OBJECT_IDENTIFIER = 0x06,

        UTF8_STRING = 0x0C,

        PRINTABLE_STRING = 0x13,

        IA5_STRING = 0x16,

        SEQUENCE = 0x30,

        SET = 0x31
    }

    public class ASN1DERException : Exception
    {
        public ASN1ReturnCode returnCode;

        public ASN1DERException(string message, ASN1ReturnCode retCode)
            : base(message + " (ASN.1 Return Code: " + retCode + ")")
        {
            returnCode = retCode;
        }
    }

    /// <summary>
    /// Minimal DER writer: TLV entries are appended to a buffer, which is then wrapped as a
    /// SEQUENCE.
    /// </summary>
    public static class ASN1Encoder
    {
        /// <summary>
        /// Appends one DER TLV built from value[0..len) to derEntries at entryCur and advances
        /// entryCur. An INTEGER value is read as unsigned big-endian: redundant leading zero bytes
        /// are dropped and a 0x00 is put in front when the high bit is set.
        /// </summary>
        public static ASN1ReturnCode CreateDERTLVEntry(ASN1TYPE type, int len, byte[] value, ref byte[] derEntries, ref int entryCur)
        {
            try
            {
                if (value == null || len < 0 || len > value.Length || entryCur < 0)
                    return (ASN1ReturnCode.ARGUMENTS_BAD);

                int start = 0;
                bool padding = false;

                if (type == ASN1TYPE.INTEGER)
                {
                    if (len == 0)
                        return (ASN1ReturnCode.ARGUMENTS_BAD);

                    while (start < len - 1 && value[start] == 0x00)
                        start++;

                    padding = (value[start] & 0x80) != 0;
                }

                int contentLen = len - start + (padding ? 1 : 0);
                byte[] header = EncodeHeader((byte)type, contentLen);

                int newLen = entryCur + header.Length + contentLen;
                if (derEntries == null)
                    derEntries = new byte[newLen];
                else if (derEntries.Length < newLen)
                    Array.Resize(ref derEntries, newLen);

                Buffer.BlockCopy(header, 0, derEntries, entryCur, header.Length);
                entryCur += header.Length;

                if (padding)
                    derEntries[entryCur++] = 0x00;

                Buffer.BlockCopy(value, start, derEntries, entryCur, len - start);
                entryCur += len - start;
            }
            catch (Exception)
            {
                return (ASN1ReturnCode.EXCEPTION_OCCURRED);
            }

            return (ASN1ReturnCode.OK);
        }

        /// <summary>
        /// Builds derKey as SEQUENCE { derEntries[0..entryCur) }. The sequence is rebuilt from all
        /// entries on every call, so calling it after each added entry leaves one sequence holding
        /// all of them; keyCur is set to the length of derKey.
        /// </summary>
        public static ASN1ReturnCode AddDERTLVToSequence(byte[] derEntries, int entryCur, ref byte[] derKey, ref int keyCur)
        {
            try
            {
                if (derEntries == null || entryCur < 0 || entryCur > derEntries.Length)
                    return (ASN1ReturnCode.ARGUMENTS_BAD);

                byte[] header = EncodeHeader((byte)ASN1TYPE.SEQUENCE, entryCur);
                byte[] sequence = new byte[header.Length + entryCur];

                Buffer.BlockCopy(header, 0, sequence, 0, header.Length);
                Buffer.BlockCopy(derEntries, 0, sequence, header.Length, entryCur);

                derKey = sequence;
                keyCur = sequence.Length;
            }
            catch (Exception)
            {
                return (ASN1ReturnCode.EXCEPTION_OCCURRED);
            }

            return (ASN1ReturnCode.OK);
        }

        /// <summary>
        /// Tag octet and DER length (short form below 128, else 0x80|n followed by n bytes).
        /// </summary>
        private static byte[] EncodeHeader(byte tag, int length)
        {
            if (length < 0x80)
                return (new byte[] { tag, (byte)length });

            int n = 0;
            for (int l = length; l > 0; l >>= 8)
                n++;

            byte[] header = new byte[2 + n];
            header[0] = tag;
            header[1] = (byte)(0x80 | n);

            for (int i = 0; i < n; i++)
                header[2 + i] = (byte)(length >> (8 * (n - 1 - i)));

            return (header);
        }
    }
}
