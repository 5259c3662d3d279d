/*
 * Binds a Key to the native library at the PATH_LMGM3000 setting. It overrides WaitForDevEvent to
 * wrap the device name and event code from the native wait, and builds a map from configured names
 * to ReadStamp seal loaders. Device enumeration is inherited from Key.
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
    /// 龙脉GM3000
    /// </summary>
    sealed class LongMaiGM3000 : Key
    {
        /// <summary>
        /// Plain string concatenation adds no path separator, so the setting supplies any leading
        /// one.
        /// </summary>
        public LongMaiGM3000() : base(Application.StartupPath + Properties.Settings.Default.PATH_LMGM3000)
        {

        }

        /// <summary>
        /// 获取钥匙类型
        /// </summary>
        /// <returns>钥匙类型</returns>
        public override String GetKeyType()
        {
            return "LongMaiGM3000";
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
                // Unlike FeiTian3000GM, UltraSec218 and eSecuKeyK2, two bytes are dropped from the
                // reported Count before UTF-8 decoding. A Count below 2 gives Take a negative
                // count and an empty name.
                return new WaitForDevEventArg(Encoding.UTF8.GetString(Buffer.Take((int)Count - 2).ToArray()), (int)Event);
            }
        }

        /// <summary>
        /// 初始化读章接口
        /// </summary>
        /// <returns></returns>
        protected override Dictionary<String, IReadStamp> InitIReadStampList()
        {
            Dictionary<String, IReadStamp> ReadStampList = new Dictionary<String, IReadStamp>();
            String Cfg = Properties.Settings.Default.PATH_LMGM3000_SEAL;
            // Entries are separated by ';' and each is "path:name"; an empty setting or a trailing
            // ';' yields an empty entry that is logged as a configuration error.
            String[] CfgLP = Cfg.Split(new char[] { ';' });
            String[] CfgLPE;
            for (int i = 0; i < CfgLP.Length; i++)
            {
                CfgLPE = CfgLP[i].Split(new char[] { ':' });
                // Exactly one ':' and a non-empty path are required; a duplicate name makes
                // Dictionary.Add throw.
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
