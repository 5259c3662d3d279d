/*
 * Gathers shared helpers. It declares Win32 imports for launching a program, posting a window
 * message and opening a certificate file. It reads the tools' install folder from the current
 * user's registry, with a fixed fallback folder. It builds the executable path and COM class name
 * that go with that folder. It also makes random strings.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security.Cryptography;

namespace RendaTia.MulTiCACore
{
    public static class Utils
    {
        public enum ShowCommands
        {
            SW_HIDE = 0,
            SW_SHOWNORMAL = 1,
            SW_NORMAL = 1,
            SW_SHOWMINIMIZED = 2,
            SW_SHOWMAXIMIZED = 3,
            SW_MAXIMIZE = 3,
            SW_SHOWNOACTIVATE = 4,
            SW_SHOW = 5,
            SW_MINIMIZE = 6,
            SW_SHOWMINNOACTIVE = 7,
            SW_SHOWNA = 8,
            SW_RESTORE = 9,
            SW_SHOWDEFAULT = 10,
            SW_FORCEMINIMIZE = 11, SW_MAX = 11
        }

        [DllImport("shell32.dll")]
        public static extern IntPtr ShellExecute(
        IntPtr hwnd,
        String lpOperation,
        String lpFile,
        String lpParameters,
        String lpDirectory,
        ShowCommands nShowCmd);

        public const int WM_USER_WAKEUP = 0x402; //WM_USER+2;
        public const int WM_USER_QUIT = 0x404; //WM_USER+4;
        /// <summary>
        /// Declared void, so whether the message was queued is not reported to the caller.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern void PostMessage(Int32 hWnd, Int32 msg, IntPtr wParam, IntPtr lParam);

        [DllImport("cryptext.dll")]
        public static extern uint CryptExtOpenCER(IntPtr hwndOwner, IntPtr pszTitle, string pszFilename, uint dwFlags);

        public static String GetStartupPath()
        {
            // Chooses the view by the operating system's bitness rather than the process's, so a
            // 32-bit process on 64-bit Windows still reads the 64-bit view.
            RegistryView RV = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            using (RegistryKey BaseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RV))
            using (RegistryKey Key = BaseKey.OpenSubKey("SOFTWARE\\西安筑通软件科技有限公司"))
            {
                // A missing key, or a key without the MulTiCAToolsInstallPath value, falls through
                // to the fixed path below.
                if (Key != null)
                {
                    object StartupPath = Key.GetValue("MulTiCAToolsInstallPath");
                    if (StartupPath != null)
                    {
                        return StartupPath.ToString();
                    }
                }
            }
            // Returned whenever the registry gives no install path, so GetExecutablePath then
            // points into this folder.
            return "D:\\工作目录\\07 多CA认证平台\\Release";
        }

        public static String GetExecutablePath()
        {
            // The install path is joined with a backslash, so it is expected to be stored without
            // a trailing separator.
            return GetStartupPath() + "\\RendaTia.MulTiCATools.exe";
        }

        public static String GetProvideMulTiCAClassName()
        {
            return "RendaTia.MulTiCATools.COM.ProvideMulTiCA";
        }

        /// <summary>
        /// Draws each character from the 94 printable ASCII characters other than space, each one
        /// from four bytes of the cryptographic generator. Length 0 or a negative value returns an
        /// empty string.
        /// </summary>
        public static string GetRandomString(int Length)
        {
            // Holds 94 characters: 10 digits, 26 lowercase letters, 26 uppercase letters, then 32
            // punctuation marks.
            string Range = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ!\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~";
            byte[] Bytes = new byte[4];
            RNGCryptoServiceProvider Generator = new RNGCryptoServiceProvider();
            string rand = "";
            for (int i = 0; i < Length; i++)
            {
                // The remainder by the range's length puts the index between 0 and 93.
                Generator.GetBytes(Bytes);
                // Worked example: if the four bytes read as 100, then 100 % 94 is 6, which selects
                // the character '6'.
                rand = rand + Range.Substring((int)(BitConverter.ToUInt32(Bytes, 0) % (uint)Range.Length), 1);
            }
            return rand;
        }
    }
}
