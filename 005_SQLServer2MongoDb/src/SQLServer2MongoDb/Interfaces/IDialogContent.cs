using System;

namespace SQLServer2MongoDb.Interfaces
{
    /// <summary>
    /// Content shown in a DialogWindow: the window sets the two actions, and asks before closing
    /// when ConfirmWhenClose is true.
    /// </summary>
    public interface IDialogContent
    {
        Action OnCloseClick { get; set; }
        Action OnYesClick { get; set; }
        bool ConfirmWhenClose { get; }
    }
}
