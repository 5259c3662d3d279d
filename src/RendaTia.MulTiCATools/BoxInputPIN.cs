/*
 * Gets a key's PIN for the caller. When a non-empty PIN is passed in, Run uses it; otherwise it
 * shows the private modal dialog, which will not close with OK while the text box is empty. The
 * typed PIN is written back through the ref parameter before any check, so it is returned even if
 * verification then fails. With Verify set, the PIN is checked against the key through MulTiCA,
 * and a mismatch shows the remaining retry count and returns false.
 */
using System;
using System.Windows.Forms;

namespace RendaTia.MulTiCATools
{
    /// <summary>
    /// 口令输入框
    /// </summary>
    internal class BoxInputPIN : Form
    {
        private TextBox TextPIN = new TextBox { Dock = DockStyle.Top, PasswordChar = '*' };

        private BoxInputPIN(String Index)
        {
            Text = "请输入钥匙[" + Index + "]的口令";
            StartPosition = FormStartPosition.CenterScreen;
            Height = 120;
            FlowLayoutPanel Buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 35 };
            Button Cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel };
            Button OK = new Button { Text = "确定" };
            // OK has no DialogResult of its own, so the form closes with OK only after this
            // handler sees a non-empty PIN; an empty entry, including one confirmed with Enter
            // through AcceptButton, leaves the dialog open.
            OK.Click += (sender, e) =>
            {
                if (TextPIN.Text == "")
                {
                    MessageBox.Show("口令不能为空！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                DialogResult = DialogResult.OK;
            };
            Buttons.Controls.AddRange(new Control[] { Cancel, OK });
            Controls.Add(TextPIN);
            Controls.Add(Buttons);
            AcceptButton = OK;
            CancelButton = Cancel;
        }

        /// <summary>
        /// 取得钥匙口令
        /// </summary>
        /// <param name="Index">钥匙索引</param>
        /// <param name="PIN">口令(已给出时直接使用)</param>
        /// <param name="Verify">是否校验口令</param>
        /// <returns>取得口令(且校验通过)返回true</returns>
        public static bool Run(String Index, ref String PIN, bool Verify)
        {
            if (String.IsNullOrEmpty(PIN))
            {
                using (BoxInputPIN Box = new BoxInputPIN(Index))
                {
                    if (Box.ShowDialog() != DialogResult.OK)
                    {
                        return false;
                    }
                    PIN = Box.TextPIN.Text;
                }
            }
            int RetryCount;
            // RetryCount is read only when VerifyUserPIN returns false, so its value after a
            // successful check is never used.
            if (Verify && !MulTiCA.CreateInstance().VerifyUserPIN(Index, PIN, out RetryCount))
            {
                MessageBox.Show("口令错误，剩余重试次数：" + RetryCount, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }
    }
}
