using System;

namespace HSUtils
{
    /// <summary>
    /// Exception carrying a CommonReturnCode. The message names the code, so logging only the
    /// Message still shows why the call failed.
    /// </summary>
    public class CommonException : Exception
    {
        public CommonReturnCode returnCode;

        public CommonException(string message, CommonReturnCode retCode)
            : base(message + " (Return Code: " + StringValueExtension.ToStringValue(retCode) + ")")
        {
            returnCode = retCode;
        }
    }
}
