/*
 * Shows a read-only grid that fills the window, with one Port column bound to
 * ServerSetting.Instance.Setting.ServerInfos, so the settings must be loaded before the form is
 * built.
 */
using ObdeNix.Japan.ImageProcessing.MultiServerManager.Base;
using ObdeNix.Japan.ImageProcessing.MultiServerManager.Setting;
using System.Windows.Forms;

namespace ObdeNix.Japan.ImageProcessing.MultiServerManager
{
    /// <summary>
    /// Lists the servers configured in server.conf.
    /// </summary>
    public class MainForm : Form
    {
        public MainForm()
        {
            Text = "OBDENIX JP Image Processing";
            // AutoGenerateColumns is off, so only the column added below appears.
            var grid = new DataGridView { Dock = DockStyle.Fill, AutoGenerateColumns = false, ReadOnly = true };
            grid.AddTextColumn("Port", "Port", 100, true);
            grid.DataSource = ServerSetting.Instance.Setting.ServerInfos;
            Controls.Add(grid);
        }
    }
}
