/*
 * Binds a Key to the native library at the PATH_HK20045 setting under the shared type string
 * "HaiKey". Unlike HaiKey20044 and HaiKey20066, it loads each configured seal library as a
 * ReadStampEx, which reads seals through a session and builds the XML itself. Enumeration and
 * event waiting come from Key.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using RendaTia.MulTiCACore;

namespace RendaTia.MulTiCAComSrv
{
    sealed class HaiKey20045 : Key
    {
        public HaiKey20045() : base(Application.StartupPath + Properties.Settings.Default.PATH_HK20045)
        {

        }

        /// <summary>
        /// 获取钥匙类型
        /// </summary>
        /// <returns>钥匙类型</returns>
        public override String GetKeyType()
        {
            return "HaiKey";
        }

        /// <summary>
        /// 初始化读章接口
        /// </summary>
        /// <returns></returns>
        protected override Dictionary<String, IReadStamp> InitIReadStampList()
        {
            Dictionary<String, IReadStamp> ReadStampList = new Dictionary<String, IReadStamp>();
            String Cfg = Properties.Settings.Default.PATH_HK20045_SEAL;
            String[] CfgLP = Cfg.Split(new char[] { ';' });
            String[] CfgLPE;
            for (int i = 0; i < CfgLP.Length; i++)
            {
                CfgLPE = CfgLP[i].Split(new char[] { ':' });
                // Entries with an empty path or other than one ':' are only logged and skipped; a
                // duplicate name makes Dictionary.Add throw.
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
