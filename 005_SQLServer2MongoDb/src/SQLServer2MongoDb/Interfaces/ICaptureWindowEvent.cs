using System.Windows.Input;

namespace SQLServer2MongoDb.Interfaces
{
    /// <summary>
    /// Content of a DialogWindow that gets the window's key presses.
    /// </summary>
    public interface ICaptureWindowEvent
    {
        void OnKeyDown(Key key, bool isPressCtrl);
    }
}
