/*
 * Runs a hidden tray application that hosts a PDF viewer ActiveX control and exposes it to local
 * clients through a WebSocket server. The constructor builds the form, configures the control,
 * reads the ini switch for seal lookup, then starts the server; each handler it creates receives
 * the control and the form and hands back its event callback. Viewer events are logged and
 * forwarded through that callback as an event name plus a description. The tray menu shows or
 * hides the window, switches the control's signing interface types, looks up seals on a hardware
 * device, and stops the server on exit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using WebSocketSharp.Server;
using WebSocketDemo.Handler;
using MultiPdfWebsocket.Common;
using MultiPdfWebsocket.Helper;


namespace MultiPdfWebsocket
{
    public class Form1 : Form
    {
        private AxPDFVIEWLib.AxPDFView axPDFView1;
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem 显示插件ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 隐藏插件ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 退出服务ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 查看印章ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 关于AToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 服务选择ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 一证通ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 省公共资源ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 延安公共资源ToolStripMenuItem;
        private WebSocketServer wssv;
        /// <summary>
        /// Assigned in the service initializer from the handler that was created most recently, and
        /// null until a client connects, which is why each event handler calls it through ?.Invoke.
        /// </summary>
        private Action<string, string> DoPostPdfEvent;
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// TopMost value saved when a button sign starts and put back when signing completes or
        /// fails.
        /// </summary>
        bool m_istopmost = true;

        /// <summary>
        /// 清理正在使用的任何资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        
        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.显示插件ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.隐藏插件ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.服务选择ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.一证通ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.省公共资源ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.延安公共资源ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.查看印章ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.退出服务ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.关于AToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.axPDFView1 = new AxPDFVIEWLib.AxPDFView();
            this.contextMenuStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.axPDFView1)).BeginInit();
            this.SuspendLayout();
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "pdf签章插件服务";
            this.notifyIcon1.Visible = true;
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.显示插件ToolStripMenuItem,
            this.隐藏插件ToolStripMenuItem,
            this.服务选择ToolStripMenuItem,
            this.查看印章ToolStripMenuItem,
            this.退出服务ToolStripMenuItem,
            this.关于AToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(125, 136);
            // 
            // 显示插件ToolStripMenuItem
            // 
            this.显示插件ToolStripMenuItem.Name = "显示插件ToolStripMenuItem";
            this.显示插件ToolStripMenuItem.Size = new System.Drawing.Size(124, 22);
            this.显示插件ToolStripMenuItem.Text = "显示插件";
            this.显示插件ToolStripMenuItem.Click += new System.EventHandler(this.显示插件ToolStripMenuItem_Click);
            // 
            // 隐藏插件ToolStripMenuItem
            // 
            this.隐藏插件ToolStripMenuItem.Name = "隐藏插件ToolStripMenuItem";
            this.隐藏插件ToolStripMenuItem.Size = new System.Drawing.Size(124, 22);
            this.隐藏插件ToolStripMenuItem.Text = "隐藏插件";
            this.隐藏插件ToolStripMenuItem.Click += new System.EventHandler(this.隐藏插件ToolStripMenuItem_Click);
            // 
            // 服务选择ToolStripMenuItem
            // 
            this.服务选择ToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.一证通ToolStripMenuItem,
            this.省公共资源ToolStripMenuItem,
            this.延安公共资源ToolStripMenuItem});
            this.服务选择ToolStripMenuItem.Name = "服务选择ToolStripMenuItem";
            this.服务选择ToolStripMenuItem.Size = new System.Drawing.Size(124, 22);
            this.服务选择ToolStripMenuItem.Text = "服务选择";
            // 
            // 一证通ToolStripMenuItem
            // 
            this.一证通ToolStripMenuItem.Name = "一证通ToolStripMenuItem";
            this.一证通ToolStripMenuItem.Size = new System.Drawing.Size(148, 22);
            this.一证通ToolStripMenuItem.Text = "一证通";
            this.一证通ToolStripMenuItem.Click += new System.EventHandler(this.一证通ToolStripMenuItem_Click);
            // 
            // 省公共资源ToolStripMenuItem
            // 
            this.省公共资源ToolStripMenuItem.Name = "省公共资源ToolStripMenuItem";
            this.省公共资源ToolStripMenuItem.Size = new System.Drawing.Size(148, 22);
            this.省公共资源ToolStripMenuItem.Text = "省公共资源";
            this.省公共资源ToolStripMenuItem.Click += new System.EventHandler(this.省公共资源ToolStripMenuItem_Click);
            // 
            // 延安公共资源ToolStripMenuItem
            // 
            this.延安公共资源ToolStripMenuItem.Name = "延安公共资源ToolStripMenuItem";
            this.延安公共资源ToolStripMenuItem.Size = new System.Drawing.Size(148, 22);
            this.延安公共资源ToolStripMenuItem.Text = "延安公共资源";
            this.延安公共资源ToolStripMenuItem.Click += new System.EventHandler(this.延安公共资源ToolStripMenuItem_Click);
            // 
            // 查看印章ToolStripMenuItem
            // 
            this.查看印章ToolStripMenuItem.Name = "查看印章ToolStripMenuItem";
            this.查看印章ToolStripMenuItem.Size = new System.Drawing.Size(124, 22);
            this.查看印章ToolStripMenuItem.Text = "查看印章";
            this.查看印章ToolStripMenuItem.Click += new System.EventHandler(this.查看印章ToolStripMenuItem_Click);
            // 
            // 退出服务ToolStripMenuItem
            // 
            this.退出服务ToolStripMenuItem.Name = "退出服务ToolStripMenuItem";
            this.退出服务ToolStripMenuItem.Size = new System.Drawing.Size(124, 22);
            this.退出服务ToolStripMenuItem.Text = "退出服务";
            this.退出服务ToolStripMenuItem.Click += new System.EventHandler(this.退出服务ToolStripMenuItem_Click);
            // 
            // 关于AToolStripMenuItem
            // 
            this.关于AToolStripMenuItem.Name = "关于AToolStripMenuItem";
            this.关于AToolStripMenuItem.Size = new System.Drawing.Size(124, 22);
            this.关于AToolStripMenuItem.Text = "关于(A)";
            this.关于AToolStripMenuItem.Click += new System.EventHandler(this.关于AToolStripMenuItem_Click);
            // 
            // axPDFView1
            // 
            this.axPDFView1.Enabled = true;
            this.axPDFView1.Location = new System.Drawing.Point(0, 0);
            this.axPDFView1.Name = "axPDFView1";
            this.axPDFView1.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axPDFView1.OcxState")));
            this.axPDFView1.Size = new System.Drawing.Size(1200, 496);
            this.axPDFView1.TabIndex = 7;
            this.axPDFView1.OnmoveCacheSigComplete += new System.EventHandler(this.axPDFView1_OnmoveCacheSigComplete);
            this.axPDFView1.AfterOpenFile += new System.EventHandler(this.axPDFView1_AfterOpenFile);
            this.axPDFView1.AfterDelSignature += new System.EventHandler(this.axPDFView1_AfterDelSignature);
            this.axPDFView1.AfterSignPDF += new System.EventHandler(this.axPDFView1_AfterSignPDF);
            this.axPDFView1.ButtonedSign += new System.EventHandler(this.axPDFView1_ButtonedSign);
            this.axPDFView1.ButtonedSignErr += new System.EventHandler(this.axPDFView1_ButtonedSignErr);
            this.axPDFView1.OnSaveComment += new System.EventHandler(this.axPDFView1_OnSaveComment);
            this.axPDFView1.ToolBarButtoned += new AxPDFVIEWLib._DPDFViewEvents_ToolBarButtonedEventHandler(this.axPDFView1_ToolBarButtoned);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1200, 593);
            this.Controls.Add(this.axPDFView1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.Margin = new System.Windows.Forms.Padding(2);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "pdf签章服务";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.Shown += new System.EventHandler(this.Form1_Shown);
            this.SizeChanged += new System.EventHandler(this.Form1_SizeChanged);
            this.contextMenuStrip1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.axPDFView1)).EndInit();
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Minimizing hides the window and leaves only the tray icon. Any other size change makes
        /// the viewer fill the client area again, because its location and size are set here by
        /// hand rather than docked.
        /// </summary>
        private void Form1_SizeChanged(object sender, EventArgs e)
        {
            if (this.WindowState == FormWindowState.Minimized)
            {
                this.Visible = false;
                this.notifyIcon1.Visible = true;
            }
            else
            {
                this.axPDFView1.Location = new System.Drawing.Point(0, 0);
                this.axPDFView1.Size = new System.Drawing.Size(this.ClientSize.Width, this.ClientSize.Height);
            }
        }
        /// <summary>
        /// Acts only on a minimized window; the hide item and the close handler both leave the form
        /// minimized, so it can be restored from either of those states.
        /// </summary>
        private void 显示插件ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (this.WindowState == FormWindowState.Minimized)
            {
                this.WindowState = FormWindowState.Normal;
                this.Visible = true;
                this.Activate();
            }
        }

        private void 隐藏插件ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.Visible = false;
            this.WindowState = FormWindowState.Minimized;
        }

        /// <summary>
        /// Application.Exit raises FormClosing with ApplicationExitCall rather than UserClosing, so
        /// Form1_FormClosing lets this close proceed. The tray icon is disposed first so that it
        /// does not stay behind in the notification area.
        /// </summary>
        private void 退出服务ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            DialogResult dialog = MessageBox.Show("退出签章服务可能导致业务签章功能无法正常使用，是否仍要退出服务？",
            "警告", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
            if (dialog == DialogResult.Yes)
            {
                wssv.Stop();
                notifyIcon1.Dispose();
                System.Windows.Forms.Application.Exit();
            }
        }

        /// <summary>
        /// Sets the control's resource path and CA type before any client session can drive it;
        /// this must run after InitializeComponent has created the control.
        /// </summary>
        private void OcxInit()
        {
            this.axPDFView1.SetRCPath("c:\\seal\\midebex\\rc");
            this.axPDFView1.SetCaType(0);
        }

        /// <summary>
        /// Reads the SealInfo_Get key in the Form_Config section of SocketConfig.ini in the
        /// application folder. Only the value 1 enables the seal lookup menu item.
        /// </summary>
        private void IniInit()
        {
            ConfigIni configIni = new ConfigIni();
            string AppDirBase = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            string iniFile = AppDirBase + "SocketConfig.ini";
            int intformconfig = 0;
            try
            {
                // A missing key, a non-numeric value or a failed read falls into the catch and
                // becomes -1, which disables the item.
                intformconfig = int.Parse(configIni.ProfileReadValue("Form_Config", "SealInfo_Get", iniFile));
            }
            catch
            {
                intformconfig = -1;
            }

            // Index 3 is the seal lookup item because of the AddRange order in
            // InitializeComponent; reordering the menu would make this toggle a different item.
            if (intformconfig == 1)
            {
                //可以查询印章信息
                this.contextMenuStrip1.Items[3].Enabled = true;
            }
            else
            {
                //不允许查询印章信息
                this.contextMenuStrip1.Items[3].Enabled = false;
            }
        }
        public Form1()
        {
            InitializeComponent();
            this.OcxInit();
            this.IniInit();
            this.Visible = false;
            this.SetVisibleCore(false);
            // The WebSocket handlers run on server threads and use axPDFView1 and this form
            // directly; turning this check off stops WinForms from throwing on those cross-thread
            // calls.
            Control.CheckForIllegalCrossThreadCalls = false;
            try
            {
                int intPort = 10055;
                string strFnc = "/MIDEBEXPdfWebsocket/";
                // The server binds to the loopback interface only, so only processes on the same
                // machine can connect.
                wssv = new WebSocketServer(System.Net.IPAddress.Loopback, intPort);
                
                // The initializer runs each time the server creates a handler for a new
                // connection, so every handler shares the same viewer control and form.
                wssv.AddWebSocketService<WebsocketHandler>(strFnc, (p) =>
                {
                    p.axPDFView1 = this.axPDFView1;
                    p.mainform = this;
                    // Each new connection overwrites this, so viewer events are forwarded only
                    // through the newest handler's callback.
                    DoPostPdfEvent = p.DoPostPdfEvent;
                });
                wssv.Start();
                LogUtil.WriteLog("wssv.Start:127.0.0.1:"+intPort+strFnc);
            }
            catch (Exception ex)
            {
                // Any failure creating or starting the server is shown and logged, and the form
                // still loads without a running server.
                MessageBox.Show(ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
                LogUtil.WriteLog("wssv.Start:Exception:"+ex.Message);
            }
        }

        private void axPDFView1_AfterOpenFile(object sender, EventArgs e)
        {
            LogUtil.WriteLog("Event:axPDFView1_AfterOpenFile!");
            DoPostPdfEvent?.Invoke("Event_AfterOpenFile", "打开文件完成");

        }

        private void axPDFView1_ButtonedSign(object sender, EventArgs e)
        {
            LogUtil.WriteLog("Event:axPDFView1_ButtonedSign!");
            // The current TopMost value is saved before it is cleared; AfterSignPDF or
            // ButtonedSignErr puts it back, and if neither event fires the form stays non-topmost.
            m_istopmost = this.TopMost;
            DoPostPdfEvent?.Invoke("Event_ButtonedSign", "用户点击电子签章按钮");
            this.TopMost = false;
            
        }

        private void axPDFView1_AfterDelSignature(object sender, EventArgs e)
        {
            LogUtil.WriteLog("Event:axPDFView1_AfterDelSignature!");
            DoPostPdfEvent?.Invoke("Event_AfterDelSignature", "删除签章完成");
        }

        private void axPDFView1_AfterSignPDF(object sender, EventArgs e)
        {
            LogUtil.WriteLog("Event:axPDFView1_AfterSignPDF!");
            this.TopMost = m_istopmost;
            DoPostPdfEvent?.Invoke("Event_AfterSignPDF", "用户自主签章完成");
        }

        private void axPDFView1_ButtonedSignErr(object sender, EventArgs e)
        {
            LogUtil.WriteLog("Event:axPDFView1_ButtonedSignErr!");
            this.TopMost = m_istopmost;
            DoPostPdfEvent?.Invoke("Event_ButtonedSignErr", "电子签章按钮执行失败");
        }

        private void axPDFView1_OnSaveComment(object sender, EventArgs e)
        {
            LogUtil.WriteLog("Event:axPDFView1_OnSaveComment!");
            DoPostPdfEvent?.Invoke("Event_OnSaveComment", "打字机模式时点击对号事件");
        }

        private void axPDFView1_OnmoveCacheSigComplete(object sender, EventArgs e)
        {
            LogUtil.WriteLog("Event:axPDFView1_OnmoveCacheSigComplete!");
            DoPostPdfEvent?.Invoke("Event_OnMoveCacheSigComplete", "印章拖动时单击鼠标确认事件");
        }

        private void 查看印章ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            LogUtil.WriteLog("Event:ToolStripMenuItem_Click!");
            // getDeviceSn returns an empty serial when zero or several devices are inserted, and
            // that empty serial is still passed to the seal lookup.
            P11Helper P11 = new P11Helper();
            //读取设备sn号
            string devsn = P11.getDeviceSn();
            LogUtil.WriteLog("devsn ==="+devsn);
            string sealJson = P11.getSealInfoBySN(devsn);
            LogUtil.WriteLog("p11.getSealInfoBySN ==="+sealJson);
            if (sealJson != null)
            {
                // A result of five characters or fewer, such as the empty string the helper
                // returns on an exception, counts as no seal found, as does null.
                if (sealJson.Length > 5)
                {
                    ShowSealForm ShowSeal = new ShowSealForm();
                    ShowSeal.m_sealinfo = sealJson;
                    ShowSeal.ShowDialog();
                }
                else {
                    MessageBox.Show("未查询到印章！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
                }
            }
            else {
                MessageBox.Show("未查询到印章！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
            }
        }

        private void 关于AToolStripMenuItem_Click(object sender, EventArgs e)
        {
            AboutBox1 aboutForm = new AboutBox1();
            aboutForm.ShowDialog();
        }

        /// <summary>
        /// Closing from the window's close button is cancelled and the form is hidden and
        /// minimized, so the server keeps running. Closes for any other reason, such as
        /// Application.Exit, proceed normally.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Visible = false;
                this.WindowState = FormWindowState.Minimized;
            }    
        }

        /// <summary>
        /// Both branches end hidden and minimized, so the window never stays visible at startup;
        /// the else branch only sizes the viewer first so it fills the client area when the window
        /// is later restored.
        /// </summary>
        private void Form1_Shown(object sender, EventArgs e)
        {
            if (this.WindowState == FormWindowState.Minimized)
            {
                this.Visible = false;
            }
            else
            {
                this.axPDFView1.Location = new System.Drawing.Point(0, 0);
                this.axPDFView1.Size = new System.Drawing.Size(this.ClientSize.Width, this.ClientSize.Height);
            }
            this.Visible = false;
            this.WindowState = FormWindowState.Minimized;
        }

        /// <summary>
        /// Sets both interface types of the control to 0; the Yan'an item sets the same values,
        /// while the provincial item sets both to 1.
        /// </summary>
        private void 一证通ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.axPDFView1.SetSkfinterfaceType(0);
            this.axPDFView1.SetsealinterfaceType(0);
            MessageBox.Show("设置成功！", "提示", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
            LogUtil.WriteLog("一证通ToolStripMenuItem_Click done!");
        }

        private void 省公共资源ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.axPDFView1.SetSkfinterfaceType(1);
            this.axPDFView1.SetsealinterfaceType(1);
            MessageBox.Show("设置成功！", "提示", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
            LogUtil.WriteLog("省公共资源ToolStripMenuItem_Click done!");
        }

        private void 延安公共资源ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.axPDFView1.SetSkfinterfaceType(0);
            this.axPDFView1.SetsealinterfaceType(0);
            MessageBox.Show("设置成功！", "提示", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
            LogUtil.WriteLog("延安公共资源ToolStripMenuItem_Click done!");
        }
        /// <summary>
        /// The button ID becomes part of the event name, so button 5 is forwarded as
        /// "Event_ToolBarButtoned_5".
        /// </summary>
        private void axPDFView1_ToolBarButtoned(object sender, AxPDFVIEWLib._DPDFViewEvents_ToolBarButtonedEvent e)
        {
            LogUtil.WriteLog("Event:axPDFView1_ToolBarButtoned!");
            int buttonID = e.buttonID;
            string eventname = "Event_ToolBarButtoned_" + buttonID.ToString();
            DoPostPdfEvent?.Invoke(eventname, "工具栏按钮被点击");
        }
    }
}
