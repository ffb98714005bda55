/*
 * Carries an operation outcome as a RESULT_ENUM plus an untyped payload; a new instance defaults
 * to RS_FAIL with null data.
 */
using ObdeNix.Common.Base;

namespace SQLServer2MongoDb.Base
{
    public class FQResult
    {
        public RESULT_ENUM Result { get; set; } = RESULT_ENUM.RS_FAIL;
        public object Data { get; set; } = null;
        
        public FQResult()
        {
        }

        public FQResult(RESULT_ENUM result, object data)
        {
            Result = result;
            Data = data;
        }

        /// <summary>
        /// The message goes into Data, and because a string argument picks this overload over the
        /// object one, new FQResult("x") yields RS_FAIL, not RS_OK.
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
    }
}
