/*
 * Holds block-cipher parameters in the layout passed to native calls: a fixed 32-byte IV followed
 * by three 32-bit fields, 44 bytes in all once marshalled.
 */
using System;
using System.Runtime.InteropServices;

namespace RendaTia.MulTiCAComSrv
{
    /// <summary>块密码算法参数</summary>
    internal struct SKF_BLOCKCIPHERPARAM
    {
        /// <summary>初始向量</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        private Byte[] IV;
        /// <summary>初始向量长度</summary>
        private UInt32 IVLen;
        /// <summary>填充方法</summary>
        private UInt32 PaddingType;
        /// <summary>反馈值的位长度，只在 CFB 加密模式下使用，0 表示 IV 的位长度</summary>
        private UInt32 FeedBitLen;

        /// <summary>初始化并返回密码算法参数，IV为0，IVLen为0，FeedBitLen为0</summary>
        /// <param name="NeedPadding">加解密数据时是否需要填充</param>
        public SKF_BLOCKCIPHERPARAM(Boolean NeedPadding)
        {
            // The array must have exactly SizeConst (32) elements so the by-value marshalling
            // matches the layout.
            this.IV = new Byte[32];
            this.IVLen = 0;
            // Padding type 1 requests padding and 0 requests none.
            this.PaddingType = (UInt32)(NeedPadding ? 0x00000001 : 0x00000000);
            this.FeedBitLen = 0;
        }
    }
}
