namespace ObdeNix.Japan.ImageProcessing.MultiServerManager.Setting
{
    /// <summary>
    /// One recognition server listed in server.conf, known by the port it serves on.
    /// </summary>
    public class ServerInfo
    {
        public int Port { set; get; }
    }
}
