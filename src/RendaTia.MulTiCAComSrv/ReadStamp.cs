/*
 * Loads a seal-reading library through ReadStampAPI and returns its seal list as a UTF-8 string.
 * The list is read in one native call into a buffer sized by the BufferLength setting.
 */
using System;
using System.Text;
using System.Linq;
using RendaTia.MulTiCACore;

namespace RendaTia.MulTiCAComSrv
{
    /// <summary>
    /// 核心读章接口加载器
    /// </summary>
    class ReadStamp : ReadStampAPI, IReadStamp
    {
        public ReadStamp(String FilePath) : base(FilePath)
        {

        }

        /// <summary>
        /// 核心读章接口
        /// </summary>
        /// <param name="Handle">SKF_HANDLE</param>
        /// <returns></returns>
        public String GetSeal(SKF_HANDLE Handle)
        {
            uint Result;
            uint BufferLength = Properties.Settings.Default.BufferLength;
            byte[] Buffer = new byte[BufferLength];
            Result = ReadSealAPI.Invoke(Handle.DeviceHandle, Buffer, out BufferLength);
            if (Result != SKFAPI.SAR_OK)
            {
                Logger.Log(String.Format("SKF_ReadSeal Fail! ErrorCode:0x{0}", Result.ToString("X8")));
                // Failure yields an empty SealList document, the same root that ReadStampEx
                // builds, instead of an error.
                return "<?xml version=\"1.0\" encoding=\"utf-8\" ?><SealList/>";
            }
            else
            {
                // Only the BufferLength bytes the call reports are decoded.
                return Encoding.UTF8.GetString(Buffer.Take((int)BufferLength).ToArray());
            }
        }
    }
}
