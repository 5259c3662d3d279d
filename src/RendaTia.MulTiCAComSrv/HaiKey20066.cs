/*
 * Binds a Key to the native library at the PATH_HK20066 setting under the shared type string
 * "HaiKey". It builds its seal-reader map from PATH_HK20066_SEAL entries of the form "path:name"
 * separated by ';', each loaded as a ReadStamp. Enumeration and event waiting come from Key.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using RendaTia.MulTiCACore;

namespace RendaTia.MulTiCAComSrv
{
    sealed class HaiKey20066 : Key
    {
        public HaiKey20066() : base(Application.StartupPath + Properties.Settings.Default.PATH_HK20066)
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
            // An empty setting splits into one empty entry, which the check below logs as an
            // error, and the method then returns an empty map.
            String Cfg = Properties.Settings.Default.PATH_HK20066_SEAL;
            String[] CfgLP = Cfg.Split(new char[] { ';' });
            String[] CfgLPE;
            for (int i = 0; i < CfgLP.Length; i++)
            {
                CfgLPE = CfgLP[i].Split(new char[] { ':' });
                // Exactly two parts and a non-empty path are required; a duplicate name makes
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
