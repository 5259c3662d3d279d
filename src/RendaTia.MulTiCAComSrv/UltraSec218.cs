/*
 * Binds a Key to the native library at the PATH_UltraSec218 setting and adapts its event wait and
 * device enumeration: both fill a 260-byte buffer, log a hex error code on failure and decode
 * UTF-8. Its seal-reader map is built from the PATH_UltraSec218_SEAL setting with ReadStampEx
 * loaders, which read seals through a session.
 */
using System;
using System.Text;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;
using RendaTia.MulTiCACore;

namespace RendaTia.MulTiCAComSrv
{
    /// <summary>
    /// UltraSec218
    /// </summary>
    sealed class UltraSec218 : Key
    {
        /// <summary>
        /// Plain string concatenation adds no path separator, so the setting supplies any leading
        /// one.
        /// </summary>
        public UltraSec218() : base(Application.StartupPath + Properties.Settings.Default.PATH_UltraSec218)
        {

        }

        /// <summary>
        /// 获取钥匙类型
        /// </summary>
        /// <returns>钥匙类型</returns>
        public override String GetKeyType()
        {
            return "UltraSec218";
        }

        /// <summary>
        /// WaitForDevEvent
        /// </summary>
        /// <returns></returns>
        public override WaitForDevEventArg WaitForDevEvent()
        {
            uint Count = 260;
            uint Result;
            uint Event;
            byte[] Buffer = new Byte[Count];
            Result = WaitForDevEventAPI.Invoke(Buffer, out Count, out Event);
            if (Result != SKFAPI.SAR_OK)
            {
                Logger.Log(String.Format("SKF_WaitForDevEvent Fail! ErrorCode:0x{0}", Result.ToString("X8")));
                // A failed wait is reported as null, as the base class documents.
                return null;
            }
            else
            {
                // One byte is dropped from the reported Count; a Count of 0 gives Take a negative
                // count and an empty name.
                return new WaitForDevEventArg(Encoding.UTF8.GetString(Buffer.Take((int)Count - 1).ToArray()), (int)Event);
            }
        }

        /// <summary>
        /// 获取钥匙名称
        /// </summary>
        /// <returns>钥匙名称列表</returns>
        public override String[] GetKeyNameList()
        {
            uint Count = 260;
            uint Result;
            byte[] Buffer = new Byte[Count];
            Result = EnumDevAPI.Invoke(true, Buffer, out Count);
            if (Result != SKFAPI.SAR_OK)
            {
                Logger.Log(String.Format("SKF_EnumDev Fail! ErrorCode:0x{0}", Result.ToString("X8")));
                return new String[] { };
            }
            else if (Count > 2)
            {
                // Two terminator bytes are dropped before splitting on NUL: Count 5 over
                // "A\0B\0\0" decodes "A\0B" into {"A","B"}.
                return Encoding.UTF8.GetString(Buffer.Take((int)Count - 2).ToArray()).Split('\0');
            }
            else
            {
                // A Count of 2 or less carries no name, giving the same empty array as a failed
                // call.
                return new String[] { };
            }
        }

        /// <summary>
        /// 初始化读章接口
        /// </summary>
        /// <returns></returns>
        protected override Dictionary<String, IReadStamp> InitIReadStampList()
        {
            Dictionary<String, IReadStamp> ReadStampList = new Dictionary<String, IReadStamp>();
            String Cfg = Properties.Settings.Default.PATH_UltraSec218_SEAL;
            // An empty setting or a trailing ';' yields an empty entry that is logged and skipped.
            String[] CfgLP = Cfg.Split(new char[] { ';' });
            String[] CfgLPE;
            for (int i = 0; i < CfgLP.Length; i++)
            {
                CfgLPE = CfgLP[i].Split(new char[] { ':' });
                // Exactly two parts and a non-empty path are required; a duplicate name makes
                // Dictionary.Add throw.
                if (!String.IsNullOrEmpty(CfgLPE[0]) && CfgLPE.Length == 2)
                {
                    ReadStampList.Add(CfgLPE[1], new ReadStampEx(Application.StartupPath + CfgLPE[0]));
                    Logger.Log(String.Format("已加载[{0}]的读章接口：{1}", CfgLPE[1], Application.StartupPath + CfgLPE[0]));
                }
                else
                {
                    Logger.Log(String.Format("[{0}]配置错误，无法加载读章接口", CfgLP[i]));
                }
            }
            return ReadStampList;
        }
    }
}
