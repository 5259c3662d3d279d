/*
 * Shows seal information as text in a read-only, scrollable, multiline box that fills the window.
 * The caller must set m_sealinfo before the form loads, because the text is copied only once, in
 * the Load handler.
 */
using System.Windows.Forms;

namespace MultiPdfWebsocket
{
    /// <summary>
    /// 查看印章：显示CA设备中的印章信息
    /// </summary>
    public class ShowSealForm : Form
    {
        /// <summary>
        /// 印章信息
        /// </summary>
        public string m_sealinfo = "";

        public ShowSealForm()
        {
            this.Text = "印章信息";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Size = new System.Drawing.Size(600, 400);
            TextBox textSeal = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both };
            this.Controls.Add(textSeal);
            this.Load += (sender, e) => textSeal.Text = m_sealinfo;
        }
    }
}
