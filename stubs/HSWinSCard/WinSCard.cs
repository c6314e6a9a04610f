// Stand-in for the PC/SC reader layer (winscard: SCardListReaders, SCardConnect/SCardStatus),
// a device these machines do not have. The readers, and the ATR of the card in each, come from
// the environment variable HSWINSCARD_READERS: entries separated by '|', each
// "<reader name>=<ATR hex>"; an empty ATR ("<reader name>=") is a reader with no card.
// A reader's name is its PKCS#11 token's trimmed slot description.
using System;
using System.Collections.Generic;
using NLog;
using SmartCardInfo;

namespace HSWinSCard
{
    /// <summary>
    /// PC/SC return codes (SCARD_*; the WINSCARD_* names are the same codes).
    /// </summary>
    public enum SCardFunctionReturnCodes : uint
    {
        OK                              = 0x00000000,
        SCARD_F_INTERNAL_ERROR          = 0x80100001,
        SCARD_E_INVALID_PARAMETER       = 0x80100004,
        SCARD_F_COMM_ERROR              = 0x80100013,
        SCARD_E_CARD_UNSUPPORTED        = 0x8010001C,
        SCARD_E_UNEXPECTED              = 0x8010001F,
        SCARD_E_NO_READERS_AVAILABLE    = 0x8010002E,
        SCARD_W_REMOVED_CARD            = 0x80100069,
        SCARD_W_WRONG_CHV               = 0x8010006B,
        SCARD_W_CHV_BLOCKED             = 0x8010006C,

        WINSCARD_F_INTERNAL_ERROR       = SCARD_F_INTERNAL_ERROR,
        WINSCARD_E_INVALID_PARAMETER    = SCARD_E_INVALID_PARAMETER,
        WINSCARD_E_UNEXPECTED           = SCARD_E_UNEXPECTED,
        WINSCARD_E_NO_READERS_AVAILABLE = SCARD_E_NO_READERS_AVAILABLE,
        WINSCARD_W_REMOVED_CARD         = SCARD_W_REMOVED_CARD
    }

    /// <summary>
    /// A PC/SC failure; the message carries the code.
    /// </summary>
    public class SCardException : Exception
    {
        public SCardFunctionReturnCodes returnCode;

        public SCardException(string message, SCardFunctionReturnCodes code)
            : base(message + " (SCard error 0x" + ((uint)code).ToString("X8") + " " + code.ToString() + ")")
        {
            returnCode = code;
        }
    }

    /// <summary>
    /// A reader and the registered card found in it.
    /// </summary>
    public class SCardReaderAttribs
    {
        public SCardInfo CardInfo { get; set; }

        public string CardReaderName { get; set; }
    }

    /// <summary>
    /// Reader listing and ATR reading.
    /// </summary>
    public static class WinSCard
    {
        public const string ReadersSetting = "HSWINSCARD_READERS";

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Fills readers (allocated when null) with every reader's name;
        /// WINSCARD_E_NO_READERS_AVAILABLE when there is none.
        /// </summary>
        public static SCardFunctionReturnCodes GetListOfSmartCardReaders(ref List<string> readers)
        {
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.OK;

            try
            {
                List<KeyValuePair<string, string>> attached = ReadReaders();

                if (readers == null)
                    readers = new List<string>();

                readers.Clear();
                foreach (KeyValuePair<string, string> item in attached)
                    readers.Add(item.Key);

                if (readers.Count == 0)
                    throw new SCardException("No smart card readers are attached", SCardFunctionReturnCodes.WINSCARD_E_NO_READERS_AVAILABLE);
            }
            catch (Exception e)
            {
                retCode = (e.GetType() == typeof(SCardException)) ? (e as SCardException).returnCode : SCardFunctionReturnCodes.WINSCARD_F_INTERNAL_ERROR;
                _logger?.Debug("GetListOfSmartCardReaders - " + e.Message);
            }

            return (retCode);
        }

        /// <summary>
        /// ATR of the card in the reader. An unknown reader answers
        /// WINSCARD_E_NO_READERS_AVAILABLE, an empty one WINSCARD_W_REMOVED_CARD.
        /// </summary>
        public static SCardFunctionReturnCodes GetSmartCardATR(string reader, out byte[] atr, out uint atrLen)
        {
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.OK;
            string atrHex = null;
            atr = null;
            atrLen = 0;

            try
            {
                if (string.IsNullOrEmpty(reader))
                    throw new SCardException("Reader name argument is invalid", SCardFunctionReturnCodes.WINSCARD_E_INVALID_PARAMETER);

                foreach (KeyValuePair<string, string> item in ReadReaders())
                {
                    if (item.Key == reader)
                    {
                        atrHex = item.Value;
                        break;
                    }
                }

                if (atrHex == null)
                    throw new SCardException("Reader '" + reader + "' is not attached", SCardFunctionReturnCodes.WINSCARD_E_NO_READERS_AVAILABLE);

                if (atrHex.Length == 0)
                    throw new SCardException("No card in reader '" + reader + "'", SCardFunctionReturnCodes.WINSCARD_W_REMOVED_CARD);

                atr = Convert.FromHexString(atrHex);
                atrLen = (uint)atr.Length;
            }
            catch (Exception e)
            {
                atr = null;
                atrLen = 0;
                retCode = (e.GetType() == typeof(SCardException)) ? (e as SCardException).returnCode : SCardFunctionReturnCodes.WINSCARD_F_INTERNAL_ERROR;
                _logger?.Debug("GetSmartCardATR - " + e.Message);
            }

            return (retCode);
        }

        /// <summary>
        /// Reader name → ATR hex ("" = no card), in setting order.
        /// </summary>
        private static List<KeyValuePair<string, string>> ReadReaders()
        {
            List<KeyValuePair<string, string>> readers = new List<KeyValuePair<string, string>>();
            string setting = Environment.GetEnvironmentVariable(ReadersSetting);

            if (string.IsNullOrWhiteSpace(setting))
                return (readers);

            foreach (string entry in setting.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int sep = entry.LastIndexOf('=');
                if (sep <= 0)
                    throw new SCardException(ReadersSetting + " entry '" + entry + "' is not '<reader name>=<ATR hex>'", SCardFunctionReturnCodes.WINSCARD_F_INTERNAL_ERROR);

                readers.Add(new KeyValuePair<string, string>(entry.Substring(0, sep).Trim(), entry.Substring(sep + 1).Trim()));
            }

            return (readers);
        }
    }
}
