/*
 * Binds a Key to the native library at the PATH_eSecuKeyK2 setting. Device enumeration is
 * overridden to report no names, while the native event wait still supplies the name and event
 * code of a device. Seal readers come from PATH_eSecuKeyK2_SEAL as ReadStamp loaders.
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
    /// eSecuKeyK2
    /// </summary>
    sealed class eSecuKeyK2 : Key
    {
        /// <summary>
        /// Plain string concatenation adds no path separator, so the setting supplies any leading
        /// one.
        /// </summary>
        public eSecuKeyK2() : base(Application.StartupPath + Properties.Settings.Default.PATH_eSecuKeyK2)
        {

        }

        /// <summary>
        /// 获取钥匙类型
        /// </summary>
        /// <returns>钥匙类型</returns>
        public override String GetKeyType()
        {
            return "eSecuKeyK2";
        }

        /// <summary>
        /// 获取钥匙名称
        /// </summary>
        /// <returns>钥匙名称列表</returns>
        public override String[] GetKeyNameList()
        {
            // The native enumeration is never called, so this type's name list is empty in every
            // case.
            return new String[] { };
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
                // One byte is dropped from the reported Count before decoding; a Count of 0 yields
                // an empty name through Take's negative count.
                return new WaitForDevEventArg(Encoding.UTF8.GetString(Buffer.Take((int)Count - 1).ToArray()), (int)Event);
            }
        }

        /// <summary>
        /// 初始化读章接口
        /// </summary>
        /// <returns></returns>
        protected override Dictionary<String, IReadStamp> InitIReadStampList()
        {
            Dictionary<String, IReadStamp> ReadStampList = new Dictionary<String, IReadStamp>();
            String Cfg = Properties.Settings.Default.PATH_eSecuKeyK2_SEAL;
            // Entries are separated by ';'; an empty setting or a trailing ';' yields an empty
            // entry that is logged as a configuration error.
            String[] CfgLP = Cfg.Split(new char[] { ';' });
            String[] CfgLPE;
            for (int i = 0; i < CfgLP.Length; i++)
            {
                CfgLPE = CfgLP[i].Split(new char[] { ':' });
                // Each "path:name" entry needs exactly one ':' and a non-empty path; other entries
                // are logged as configuration errors, and a duplicate name makes Dictionary.Add
                // throw.
                if (!String.IsNullOrEmpty(CfgLPE[0]) && CfgLPE.Length == 2)
                {
                    ReadStampList.Add(CfgLPE[1], new ReadStamp(Application.StartupPath + CfgLPE[0]));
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
