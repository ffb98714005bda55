/*
 * Carries a call's outcome as a success flag and a message of any type, with optional processing
 * time and plate image id. The constructors fill growing subsets of these properties. The
 * parameterless one leaves success false.
 */
namespace ObdeNix.Common.Base
{
    public class APIResponse
    {
        public bool success { get; set; }
        public object message { get; set; }
        public int processingTime { get; set; }
        public string plateImgId { get; set; }
        public APIResponse() { }

        /// <summary>
        /// With only a message given, the response is marked successful.
        /// </summary>
        public APIResponse(object _message)
        {
            this.success = true;
            this.message = _message;
        }

        public APIResponse(bool _success, object _message)
        {
            this.success = _success;
            this.message = _message;
        }

        public APIResponse(bool _success, object _message, int _processingTime, string _plateImgId)
        {
            this.success = _success;
            this.message = _message;
            this.processingTime = _processingTime;
            this.plateImgId = _plateImgId;
        }
    }
}
