/*
 * One chat message for display. Only Content raises a change notification when reassigned. IsUser
 * is true only when Role is exactly "user". The two SentAt texts use invariant formats, 24-hour
 * time and day/month/year, and are null when SentAt is unset.
 */
using SQLServer2MongoDb.Models;
using System;
using System.Globalization;

namespace ObdeNix.CrossSync.AI.Models
{
    public class ChatMessageModel : BaseModel
    {
        private string _content;
        public string Role { get; set; }
        public string Content { get { return _content; } set { _content = value; OnPropertyChanged("Content"); } }
        public bool IsUser { get { return Role == "user"; } }

        public string SentContext { get; set; }
        public DateTime? SentAt { get; set; }
        public string SentAtDisplay { get { return SentAt.HasValue ? SentAt.Value.ToString("HH:mm", CultureInfo.InvariantCulture) : null; } }
        public string SentAtTooltip { get { return SentAt.HasValue ? SentAt.Value.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture) : null; } }
    }
}
