/*
 * Get ignores its argument, so negative or out-of-range indexes give the same empty result as any
 * other.
 */
using System;

namespace RendaTia.MulTiCATools
{
    /// <summary>
    /// 字符串表。OnlineSignatureVerifyServer的字符串在发布版本中被隐藏，不在这些源文件中；
    /// 按项目规定不还原也不解码它们，因此Get对每个编号都返回空字符串，
    /// OnlineVerify随之回答“不支持该颁发者”。
    /// </summary>
    internal static class StringTable
    {
        public static String Get(int Index)
        {
            return String.Empty;
        }
    }
}
