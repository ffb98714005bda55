using System;
using System.Windows.Forms;

namespace ObdeNix.Japan.ImageProcessing.UserControls
{
    static class Program
    {
        /// <summary>
        /// Shows the control in a plain window. The first argument is the web-server port; without
        /// one the designer's 2812 is used.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Global.WebServerPort = args.Length > 0 ? int.Parse(args[0]) : 2812;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Form control = new Form { Dock = DockStyle.Fill };
            System.Windows.Forms.Form window = new System.Windows.Forms.Form { Text = "OBDENIX JP Image Processing", ClientSize = control.Size };
            window.Controls.Add(control);
            window.Load += control.MainForm_Load;
            window.FormClosing += control.MainForm_FormClosing;
            control.HideShowWindowFun = hide => window.Visible = !hide;
            Application.Run(window);
        }
    }
}
