/*
 * Settles which key an operation targets. Run keeps the given index if MulTiCA still recognises
 * it. With no keys present it asks the user to insert a CA lock; with exactly one key it picks
 * that key without asking. With two or more it lets the user choose from a modal list. The result
 * goes back through the ref parameter, and false means no key was settled.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using RendaTia.MulTiCACore;

namespace RendaTia.MulTiCATools
{
    /// <summary>
    /// 钥匙选择框
    /// </summary>
    internal class BoxKeyList : Form
    {
        private ListBox ListKeys = new ListBox { Dock = DockStyle.Fill };

        private BoxKeyList(MulTiCAInfo[] Keys)
        {
            Text = "请选择钥匙";
            StartPosition = FormStartPosition.CenterScreen;
            // With no DisplayMember set, the ListBox shows each MulTiCAInfo through its ToString.
            // Setting index 0 needs at least one item; Run guarantees this because it builds the
            // form only when there are two or more keys.
            ListKeys.Items.AddRange(Keys.Cast<Object>().ToArray());
            ListKeys.SelectedIndex = 0;
            FlowLayoutPanel Buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 35 };
            Button Cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel };
            Button OK = new Button { Text = "确定", DialogResult = DialogResult.OK };
            Buttons.Controls.AddRange(new Control[] { Cancel, OK });
            Controls.Add(ListKeys);
            Controls.Add(Buttons);
            AcceptButton = OK;
            CancelButton = Cancel;
        }

        /// <summary>
        /// 确定要操作的钥匙
        /// </summary>
        /// <param name="Index">钥匙索引(未指定或无此钥匙时由用户选择)</param>
        /// <returns>已确定钥匙返回true</returns>
        public static bool Run(ref String Index)
        {
            MulTiCA CA = MulTiCA.CreateInstance();
            if (CA.ContainsKeyIndex(Index))
            {
                return true;
            }
            MulTiCAInfo[] Keys = CA.GetAllMulTiCAInfo();
            if (Keys.Length == 0)
            {
                MessageBox.Show("请插入CA锁！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            if (Keys.Length == 1)
            {
                Index = Keys[0].Index;
                return true;
            }
            using (BoxKeyList Box = new BoxKeyList(Keys))
            {
                if (Box.ShowDialog() != DialogResult.OK)
                {
                    return false;
                }
                // The cast holds because the constructor adds only MulTiCAInfo items, and index 0
                // is preselected, so an item is selected when OK is pressed.
                Index = ((MulTiCAInfo)Box.ListKeys.SelectedItem).Index;
                return true;
            }
        }
    }
}
