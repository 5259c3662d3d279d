/*
 * Shows one key's details inside an existing tab page. Run looks the key up by index through
 * MulTiCA's indexer. It then embeds a borderless child form with a label listing the serial
 * number, the signing certificate's subject and issuer common names, and its validity dates.
 */
using System;
using System.Windows.Forms;
using RendaTia.MulTiCACore;

namespace RendaTia.MulTiCATools
{
    /// <summary>
    /// 钥匙页面：在页签中显示钥匙的信息
    /// </summary>
    internal class KeyForm : Form
    {
        /// <summary>
        /// 在页签中创建钥匙页面
        /// </summary>
        /// <param name="KeyIndex">钥匙索引</param>
        /// <param name="Page">页签</param>
        public static void Run(String KeyIndex, TabPage Page)
        {
            MulTiCAInfo Info = MulTiCA.CreateInstance()[KeyIndex];
            KeyForm Form = new KeyForm();
            // A form must have TopLevel set to false before it can be added as a child control of
            // the tab page.
            Form.TopLevel = false;
            Form.FormBorderStyle = FormBorderStyle.None;
            Form.Dock = DockStyle.Fill;
            Form.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = "序列号：" + Info.SerialNumber + Environment.NewLine
                    + "使用者：" + Info.SigningCertificate.Subject.CN + Environment.NewLine
                    + "颁发者：" + Info.SigningCertificate.Issuer.CN + Environment.NewLine
                    + "有效期：" + Info.SigningCertificate.NotBefore.ToString("yyyy-MM-dd") + " 至 " + Info.SigningCertificate.NotAfter.ToString("yyyy-MM-dd")
            });
            Page.Controls.Add(Form);
            Form.Show();
        }
    }
}
