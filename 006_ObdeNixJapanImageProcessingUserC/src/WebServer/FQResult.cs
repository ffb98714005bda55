/*
 * Carries the outcome of a call as a status plus an untyped payload, which holds the response text
 * or an error message. The status starts as RS_FAIL, so an instance built with no arguments and
 * never updated reads as a failure.
 */
namespace ObdeNix.Japan.ImageProcessing.UserControls.WebServer
{
    /// <summary>
    /// Web Response
    /// </summary>
    public class FQResult
    {
        /// <summary>
        /// Dữ liệu trả về (có thể string Hoặc byte[])
        /// </summary>
        public object Data { get; set; }

        /// <summary>
        /// Trạng thái trả về
        /// </summary>
        public RESULT_ENUM Result { get; set; } = RESULT_ENUM.RS_FAIL;

        public FQResult()
        {

        }

        /// <summary>
        /// Constructor init FQResult fully
        /// </summary>
        /// <param name="result"></param>
        /// <param name="data"></param>
        public FQResult(RESULT_ENUM result, object data)
        {
            this.Result = result;
            this.Data = data;
        }

        /// <summary>
        /// A plain string argument binds to this overload rather than the object one, so new
        /// FQResult("text") is a failure carrying the text, not a success.
        /// </summary>
        public FQResult(string errorMsg, RESULT_ENUM result = RESULT_ENUM.RS_FAIL)
        {
            this.Result = result;
            this.Data = errorMsg;
        }

        /// <summary>
        /// Constructor Create success response
        /// </summary>
        /// <param name="data"></param>
        public FQResult(object data)
        {
            // Only an argument that is not a string reaches this success overload.
            Result = RESULT_ENUM.RS_OK;
            Data = data;
        }
    }
}
