/*
 * Carries an operation's outcome as a RESULT_ENUM status plus an untyped payload. Result defaults
 * to RS_FAIL, and the object-only constructor marks RS_OK.
 */
using ObdeNix.Common.Base;
using System.Net;
namespace ObdeNix.Common.Base
{
    public class FQResult
    {
        public FQResult()
        {
        }

        public FQResult(RESULT_ENUM result, object data)
        {
            Result = result;
            Data = data;
        }

        /// <summary>
        /// A plain string argument resolves to this constructor, so new FQResult("text") is a
        /// failure. Pass RS_OK explicitly for a string payload.
        /// </summary>
        public FQResult(string errorMsg, RESULT_ENUM result = RESULT_ENUM.RS_FAIL)
        {
            Result = result;
            Data = errorMsg;
        }

        public FQResult(object data)
        {
            Result = RESULT_ENUM.RS_OK;
            Data = data;
        }

        public RESULT_ENUM Result { get; set; } = RESULT_ENUM.RS_FAIL;

        public object Data { get; set; }

        /// <summary>
        /// Set only on the WebException and TimeoutException paths of 003's HTTPController.
        /// </summary>
        public WebExceptionStatus Status { get; set; }
    }
}
