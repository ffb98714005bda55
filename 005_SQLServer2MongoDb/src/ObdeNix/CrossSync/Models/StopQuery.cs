/*
 * A stop flag paired with a message.
 */
namespace ObdeNix.CrossSync.Models
{
    public class StopQuery
    {
        public string Message { get; set; }
        public bool IsStop { get; set; }
    }
}
