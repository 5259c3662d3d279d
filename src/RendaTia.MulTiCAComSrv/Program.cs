using System;
using System.Windows.Forms;
using RendaTia.MulTiCATools;

namespace RendaTia.MulTiCAComSrv
{
    /// <summary>
    /// 该类启动COM服务并处理COM客户端请求
    /// </summary>
    static class Program
    {
        /// <summary>存放已注册COM对象的返回值</summary>
        private static uint m_ComCookie;

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Visual styles must be enabled before any window is created, so this runs before
            // registration and the form.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            //注册COM服务端
            RegisterDcomServer();

            //验证服务端
            KeyManger keyManager = KeyManger.Instance;

            // Blocks until the main form closes; revocation below runs only after that, and is
            // skipped if an exception escapes Run.
            Application.Run(new MainForm());

            //注销COM服务端
            RevokeDcomServer();
        }

        /// <summary>
        /// 注册COM服务
        /// </summary>
        private static void RegisterDcomServer()
        {
            // Registered before the message loop starts, so clients can create objects as soon as
            // the form is up; REGCLS_MULTIPLEUSE lets one factory serve every client.
            int hr = ComHelperClass.CoRegisterClassObject(
                ComHelperClass.CLSID_MulTiCA,//CLSID of your COM object
                new ComClassFactory(),//IClassFactory
                ComHelperClass.CLSCTX_LOCAL_SERVER,
                ComHelperClass.REGCLS_MULTIPLEUSE,
                out m_ComCookie);//Store returned cookie

            // A failed registration throws here, so the window never opens without a working
            // server.
            if (hr != 0)
                System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(hr);
        }

        /// <summary>
        /// 注销已注册的COM服务
        /// </summary>
        private static void RevokeDcomServer()
        {
            // A zero cookie means registration never succeeded, and there is nothing to revoke.
            if (m_ComCookie != 0)//Make sure its been registered
                ComHelperClass.CoRevokeClassObject(
                            m_ComCookie);//Cookie from CoRegisterClassObject
        }
    }
}
