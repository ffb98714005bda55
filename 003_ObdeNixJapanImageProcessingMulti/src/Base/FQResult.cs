/*
 * Carries an operation's outcome: a RESULT_ENUM result, a payload or error text in Data, and a
 * WebExceptionStatus.
 */
using System.Net;

namespace ObdeNix.Japan.ImageProcessing.MultiServerManager.Base
{
    public class FQResult
    {
        /// <summary>
        /// Starts as RS_FAIL, so a result built with the parameterless constructor reports failure
        /// until Result is set.
        /// </summary>
        public RESULT_ENUM Result { set; get; } = RESULT_ENUM.RS_FAIL;

        public object Data { set; get; }

        public WebExceptionStatus Status { set; get; }

        public FQResult() { }

        public FQResult(RESULT_ENUM result, object data)
        {
            Result = result; Data = data;
        }

        /// <summary>
        /// A single string argument binds to this overload rather than the object one, so new
        /// FQResult("text") is a failure carrying the text.
        /// </summary>
        public FQResult(string errorMsg, RESULT_ENUM result = RESULT_ENUM.RS_FAIL)
        {
            Result = result; Data = errorMsg;
        }

        public FQResult(object data)
        {
            Result = RESULT_ENUM.RS_OK; Data = data;
        }
    }
}
