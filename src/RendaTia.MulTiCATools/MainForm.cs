/*
 * Keeps one tab page per key reported by the MulTiCA singleton and otherwise lives in the tray.
 * Load builds tabs for the keys already present, subscribes to the singleton's insert and remove
 * events and starts its web server. The event handlers post to AddKeyForm and DelKeyForm through
 * BeginInvoke, so the tab control is only changed on the form's UI thread. A tab's text is its key
 * index, and that text is how a page is found again for removal. Minimizing hides the window; the
 * tray menu, a left double click, a balloon click or WM_USER_WAKEUP bring it back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RendaTia.MulTiCATools.Properties;

namespace RendaTia.MulTiCATools
{
    partial class MainForm : Form
    {
        /// <summary>
        /// The base handler runs first so every message keeps its normal processing; only
        /// WM_USER_WAKEUP is then acted on, and any exception from that is swallowed.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            
            try
            {
                // WM_USER_WAKEUP shows, restores and activates the window even while it is hidden in
                // the tray.
                if (m.Msg == MulTiCACore.Utils.WM_USER_WAKEUP)
                {
                    this.Show();
                    this.WindowState = FormWindowState.Normal;
                    this.Activate();
                    return;
                }                
            }
            catch
            { }
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        public MainForm()
        {
            // InitializeComponent replaces this null with a new Container, and Dispose checks for
            // null before disposing it.
            components = null;
            InitializeComponent();
            this.Icon = Resources.ICON;
            this.notifyIcon.Icon = Resources.ICON;
            // Title falls back to the assembly file name when the title attribute is empty, and
            // Version keeps only major.minor, e.g. 2.1.
            this.Text = AssemblyInfo.Title + " " + AssemblyInfo.Version;
            this.notifyIcon.Text = this.Text;
        }
        /// <summary>
        /// 加载窗口
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainForm_Load(object sender, EventArgs e)
        {
            // A failure in enumerating keys, binding events or starting the server shows the
            // error, then a restart hint, then exits the application.
            try
            {
                // 创建钥匙页面
                foreach (MulTiCACore.MulTiCAInfo _KeyInfo in MulTiCA.CreateInstance().GetAllMulTiCAInfo())
                {                    
                    // Load already runs on the UI thread, so the initial pages are added directly
                    // rather than through BeginInvoke.
                    AddKeyForm(_KeyInfo.Index);
                }
                // 绑定事件
                MulTiCA.CreateInstance().InsertEvent += OnInsertEvent;
                MulTiCA.CreateInstance().RemoveEvent += OnRemoveEvent;
                // Handlers are bound before the server starts, so keys inserted or removed after
                // this point still reach the form.
                MulTiCA.CreateInstance().StartWebServer();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                MessageBox.Show("程序依赖文件异常，请重新启动程序来修复此问题", "启动失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();                
            }
        }
        /// <summary>
        /// 窗口关闭
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Unbinding stops the singleton from calling BeginInvoke on a closed form; errors are
            // ignored so the tray icon is still disposed.
            try
            {
                // 解绑事件
                MulTiCA.CreateInstance().InsertEvent -= OnInsertEvent;
                MulTiCA.CreateInstance().RemoveEvent -= OnRemoveEvent;
            }
            catch { }
            // Disposing the NotifyIcon removes it from the tray when the form closes.
            this.notifyIcon.Dispose();
        }
        /// <summary>
        /// 主窗口大小调整
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainForm_Resize(object sender, EventArgs e)
        {
            // After this the tray icon is the only way back to the window.
            if (this.WindowState == FormWindowState.Minimized)
            {
                this.Hide();
            }
        }
        /// <summary>
        /// 通知双击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void notifyIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // Only a left double click toggles; it reuses the menu item's handler so both paths
            // behave alike.
            if (e.Button == MouseButtons.Left)
            {
                this.toolStripMenuItemShowHide.PerformClick();
            }
        }
        /// <summary>
        /// 显示隐藏
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void toolStripMenuItemShowHide_Click(object sender, EventArgs e)
        {
            // Minimized restores and activates; Normal minimizes and hides; any other state leaves
            // the window unchanged.
            if (this.WindowState == FormWindowState.Minimized)
            {
                this.Show();
                this.WindowState = FormWindowState.Normal;
                this.Activate();
            }
            else if (this.WindowState == FormWindowState.Normal)
            {
                this.WindowState = FormWindowState.Minimized;
                this.Hide();
            }
        }
        /// <summary>
        /// 菜单打开
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void contextMenuStrip_Opened(object sender, EventArgs e)
        {
            // The label is recomputed on every open because the window state can change through
            // other paths; the text set here has no access key, unlike the designer's initial
            // text.
            this.toolStripMenuItemShowHide.Text
                = this.WindowState == FormWindowState.Minimized ? "显示" : "隐藏";
        }
        /// <summary>
        /// 关于
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void toolStripMenuItemAbout_Click(object sender, EventArgs e)
        {
            string _Hint = AssemblyInfo.Title + " " + AssemblyInfo.Version + Environment.NewLine;
            _Hint += AssemblyInfo.Copyright + AssemblyInfo.Company;
            MessageBox.Show(_Hint, AssemblyInfo.Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        /// <summary>
        /// 退出
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void toolStripMenuItemExit_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }
        /// <summary>
        /// 添加钥匙页面
        /// </summary>
        /// <param name="KeyIndex"></param>
        private void OnInsertEvent(string KeyIndex)
        {
            // BeginInvoke queues the call and returns at once, so the event source is not blocked
            // by UI work.
            this.BeginInvoke(new Action<string>(AddKeyForm), KeyIndex);
        }
        /// <summary>
        /// 删除钥匙页面
        /// </summary>
        /// <param name="KeyIndex"></param>
        private void OnRemoveEvent(string KeyIndex)
        {
            this.BeginInvoke(new Action<string>(DelKeyForm), KeyIndex);
        }
        /// <summary>
        /// 添加钥匙页面
        /// </summary>
        /// <param name="KeyIndex"></param>
        private void AddKeyForm(string KeyIndex)
        {
            // The page text must equal KeyIndex because DelKeyForm matches on it; image 0 is the
            // first icon in imageList1.
            TabPage _NewPage = new TabPage(KeyIndex);
            _NewPage.ImageIndex = 0;
            this.tabControl1.TabPages.Add(_NewPage);
            this.tabControl1.SelectedTab = _NewPage;
            // The new page and its index are handed to KeyForm.Run after the page is in the tab
            // control.
            KeyForm.Run(KeyIndex, _NewPage);
            if (this.tabControl1.TabPages.Count == 1)
            {
                // label1 and tabControl1 both fill panel1, so the first page brings the tabs in
                // front of the hint label; DelKeyForm sends them back when none remain.
                this.tabControl1.BringToFront();
            }
            this.tabControl1.SelectedTab = _NewPage;
            if (!this.Visible)
            {
                // The balloon appears only while the window is hidden, and clicking it runs the
                // show/hide handler.
                this.notifyIcon.ShowBalloonTip(30, "枫洺C#发语言支持工具", "开启钥匙：", ToolTipIcon.Info);
            }            
        }
        /// <summary>
        /// 删除钥匙页面
        /// </summary>
        /// <param name="KeyIndex"></param>
        private void DelKeyForm(string KeyIndex)
        {
            // Only the first page whose text matches is removed; an unknown index removes nothing.
            foreach (TabPage item in this.tabControl1.TabPages)
            {
                if (item.Text == KeyIndex)
                {
                    this.tabControl1.TabPages.Remove(item);
                    item.Dispose();
                    // Breaking right after Remove stops the foreach from continuing over the
                    // changed collection.
                    break;
                }
            }
            // With no pages left, the hint label behind the tabs becomes visible again.
            if (this.tabControl1.TabPages.Count == 0)
            {
                this.tabControl1.SendToBack();
            }
            if (!this.Visible)
            {
                this.notifyIcon.ShowBalloonTip(30, "枫洺C#发语言支持工具", "关闭钥匙：", ToolTipIcon.Info);
            }
        }
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components owns the tray icon, context menu and image list, so disposing it frees
            // them together.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #region 窗体代码
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            notifyIcon = new System.Windows.Forms.NotifyIcon(components);
            contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(components);
            toolStripMenuItemAbout = new System.Windows.Forms.ToolStripMenuItem();
            toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            toolStripMenuItemShowHide = new System.Windows.Forms.ToolStripMenuItem();
            toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            toolStripMenuItemExit = new System.Windows.Forms.ToolStripMenuItem();
            toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            toolStripStatusLabel2 = new System.Windows.Forms.ToolStripStatusLabel();
            toolStripStatusLabel3 = new System.Windows.Forms.ToolStripStatusLabel();
            imageList1 = new System.Windows.Forms.ImageList(components);
            statusStrip = new System.Windows.Forms.StatusStrip();
            panel1 = new System.Windows.Forms.Panel();
            label1 = new System.Windows.Forms.Label();
            tabControl1 = new System.Windows.Forms.TabControl();
            contextMenuStrip.SuspendLayout();
            statusStrip.SuspendLayout();
            panel1.SuspendLayout();
            SuspendLayout();
            // 
            // notifyIcon
            // 
            notifyIcon.ContextMenuStrip = contextMenuStrip;
            notifyIcon.Text = "枫洺C#发语言支持工具";
            notifyIcon.Visible = true;
            notifyIcon.BalloonTipClicked += toolStripMenuItemShowHide_Click;
            notifyIcon.MouseDoubleClick += notifyIcon_MouseDoubleClick;
            // 
            // contextMenuStrip
            // 
            contextMenuStrip.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { toolStripMenuItemAbout, toolStripSeparator1, toolStripMenuItemShowHide, toolStripSeparator2, toolStripMenuItemExit });
            contextMenuStrip.Name = "contextMenuStrip";
            contextMenuStrip.ShowImageMargin = false;
            contextMenuStrip.Size = new System.Drawing.Size(100, 82);
            contextMenuStrip.Opened += contextMenuStrip_Opened;
            // 
            // toolStripMenuItemAbout
            // 
            toolStripMenuItemAbout.Name = "toolStripMenuItemAbout";
            toolStripMenuItemAbout.Size = new System.Drawing.Size(99, 22);
            toolStripMenuItemAbout.Text = "关于(&A)";
            toolStripMenuItemAbout.Click += toolStripMenuItemAbout_Click;
            // 
            // toolStripSeparator1
            // 
            toolStripSeparator1.Name = "toolStripSeparator1";
            toolStripSeparator1.Size = new System.Drawing.Size(96, 6);
            // 
            // toolStripMenuItemShowHide
            // 
            toolStripMenuItemShowHide.Name = "toolStripMenuItemShowHide";
            toolStripMenuItemShowHide.Size = new System.Drawing.Size(99, 22);
            toolStripMenuItemShowHide.Text = "隐藏(&H)";
            toolStripMenuItemShowHide.Click += toolStripMenuItemShowHide_Click;
            // 
            // toolStripSeparator2
            // 
            toolStripSeparator2.Name = "toolStripSeparator2";
            toolStripSeparator2.Size = new System.Drawing.Size(96, 6);
            // 
            // toolStripMenuItemExit
            // 
            toolStripMenuItemExit.Name = "toolStripMenuItemExit";
            toolStripMenuItemExit.Size = new System.Drawing.Size(99, 22);
            toolStripMenuItemExit.Text = "退出(&Q)";
            toolStripMenuItemExit.Click += toolStripMenuItemExit_Click;
            // 
            // toolStripStatusLabel1
            // 
            toolStripStatusLabel1.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            toolStripStatusLabel1.Size = new System.Drawing.Size(209, 17);
            toolStripStatusLabel1.Text = "枫洺C#发语言支持工具";
            // 
            // toolStripStatusLabel2
            // 
            toolStripStatusLabel2.BorderSides = ((System.Windows.Forms.ToolStripStatusLabelBorderSides)((System.Windows.Forms.ToolStripStatusLabelBorderSides.Right)));
            toolStripStatusLabel2.Name = "toolStripStatusLabel2";
            toolStripStatusLabel2.Size = new System.Drawing.Size(33, 17);
            toolStripStatusLabel2.Text = "    ";
            // 
            // toolStripStatusLabel3
            // 
            toolStripStatusLabel3.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            toolStripStatusLabel3.Name = "toolStripStatusLabel3";
            toolStripStatusLabel3.Size = new System.Drawing.Size(137, 17);
            toolStripStatusLabel3.Text = "提示：点击钥匙连接设备";
            toolStripStatusLabel3.Visible = false;
            // 
            // imageList1
            // 
            imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            imageList1.TransparentColor = System.Drawing.Color.Transparent;
            imageList1.Images.SetKeyName(0, "origin-key.ico");
            imageList1.Images.SetKeyName(1, "usb-key.ico");
            // 
            // statusStrip
            // 
            statusStrip.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { toolStripStatusLabel1, toolStripStatusLabel2, toolStripStatusLabel3 });
            statusStrip.Location = new System.Drawing.Point(0, 290);
            statusStrip.Name = "statusStrip";
            statusStrip.Size = new System.Drawing.Size(484, 22);
            statusStrip.TabIndex = 3;
            statusStrip.Text = "statusStrip1";
            // 
            // panel1
            // 
            panel1.Controls.Add(label1);
            panel1.Controls.Add(tabControl1);
            panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            panel1.Location = new System.Drawing.Point(0, 0);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(484, 290);
            panel1.TabIndex = 6;
            // 
            // label1
            // 
            label1.Dock = System.Windows.Forms.DockStyle.Fill;
            label1.Font = new System.Drawing.Font("微软雅黑", 21.75F, System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            label1.Location = new System.Drawing.Point(0, 0);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(484, 290);
            label1.TabIndex = 6;
            label1.Text = "请接收钥匙以便开始操作，长按可关闭钥匙。";
            label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // tabControl1
            // 
            tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            tabControl1.ImageList = imageList1;
            tabControl1.Location = new System.Drawing.Point(0, 0);
            tabControl1.Name = "tabControl1";
            tabControl1.SelectedIndex = 0;
            tabControl1.Size = new System.Drawing.Size(484, 290);
            tabControl1.TabIndex = 7;
            // 
            // MainForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(484, 312);
            Controls.Add(panel1);
            Controls.Add(statusStrip);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Name = "MainForm";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "枫洺C#发语言支持工具";
            FormClosed += MainForm_FormClosed;
            Load += MainForm_Load;
            Resize += MainForm_Resize;
            contextMenuStrip.ResumeLayout(false);
            statusStrip.ResumeLayout(false);
            statusStrip.PerformLayout();
            panel1.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
        #endregion
    }
}
