using System;

namespace SQLServer2MongoDb.Exceptions
{
    /// <summary>
    /// An error raised by a user's converter or trigger script, carrying only the script's own message.
    /// </summary>
    public class DebugException : Exception
    {
        public DebugException(string message) : base(message)
        {
        }
    }
}
