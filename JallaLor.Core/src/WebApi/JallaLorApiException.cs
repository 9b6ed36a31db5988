/*
 * Exception for a failed JallaLor web API call; it carries the function name, a numeric error code
 * and an optional message, which are combined into Message.
 */
using System;
using System.Linq;
using System.Text;

namespace JallaLor.Core.WebApi
{
    public class JallaLorApiException : Exception
    {
        public JallaLorApiException(string apiFunc, int errorCode, string errorMsg)
        {
            ApiFunc = apiFunc;
            ErrorCode = errorCode;
            ErrorMsg = errorMsg;
        }

        private string ApiFunc { get; }

        public int ErrorCode { get; }

        private string ErrorMsg { get; }

        /// <summary>
        /// Builds the text on each read. For example, function login, code 3 and a blank message
        /// give JallaLor login api error 3, with no colon suffix.
        /// </summary>
        public override string Message
        {
            get
            {
                var builder = new StringBuilder()
                    .Append("JallaLor ")
                    .Append(ApiFunc)
                    .Append(" api error ")
                    .Append(ErrorCode);

                if (!string.IsNullOrWhiteSpace(ErrorMsg))
                {
                    builder.Append(": ")
                        .Append(ErrorMsg);
                }

                return builder.ToString();
            }
        }
    }
}
