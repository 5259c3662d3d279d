/*
 * Builds an About dialog entirely in code. The title and the centred label show the assembly's
 * product name and version, and a single OK button closes the dialog.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

namespace MultiPdfWebsocket
{
    /// <summary>
    /// 关于：显示程序集的产品名称和版本
    /// </summary>
    public class AboutBox1 : Form
    {
        public AboutBox1()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            AssemblyProductAttribute product = (AssemblyProductAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute));
            // Falls back to the assembly's simple name when the AssemblyProduct attribute is
            // absent, so the title and label still show a name.
            string productName = product != null ? product.Product : assembly.GetName().Name;
            this.Text = "关于 " + productName;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Size = new System.Drawing.Size(360, 160);
            Label labelInfo = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Text = productName + Environment.NewLine + "版本 " + assembly.GetName().Version };
            // Because DialogResult is set on the button, clicking it closes a dialog shown with
            // ShowDialog and returns OK without needing a click handler. The AcceptButton setting
            // below also maps the Enter key to this button.
            Button buttonOK = new Button { Text = "确定", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
            this.Controls.Add(labelInfo);
            this.Controls.Add(buttonOK);
            this.AcceptButton = buttonOK;
        }
    }
}
