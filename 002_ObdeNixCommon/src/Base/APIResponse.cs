namespace ObdeNix.Common.Base
{
    /// <summary>
    /// Response envelope; message carries any payload, not only text.
    /// </summary>
    public class APIResponse
    {
        public bool success { get; set; }
        public object message { get; set; }
        public APIResponse() { }

        /// <summary>
        /// Single-argument form always reports success.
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
    }
}
