using System;
using System.Text;

namespace Telritor.Helpers
{
    public class EncodingDecodeString
    {
        #region Public Static Methods

        /// <summary>
        /// Returns the UTF-8 text of a Base64 string. Invalid Base64 throws a FormatException.
        /// </summary>
        public static string DecodeFrom64(string encodedData)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(encodedData));
        }

        #endregion
    }
}
