/*
 * Starts the tray signing service unless another process with the same name is already running; in
 * that case it shows a notice and returns without creating the form.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;

namespace MultiPdfWebsocket
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            string myProcessName = Process.GetCurrentProcess().ProcessName;
            Process[] myProcess = Process.GetProcessesByName(myProcessName);
            // The array includes the current process, so a length above one means another copy is
            // already running.
            if (myProcess.Length > 1)
            {
                System.Windows.Forms.MessageBox.Show("pdf签章插件服务已经运行中！", "提示", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand, System.Windows.Forms.MessageBoxDefaultButton.Button1, System.Windows.Forms.MessageBoxOptions.ServiceNotification);
                // No message loop has started yet, so Main simply returns after this.
                System.Windows.Forms.Application.Exit();
            }
            else
            {

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Form1());
            }
        }
    }
}
