/*
 * Declares sequential-layout structs that mirror native SKF data blocks: a version, file
 * attributes, and ECC signature, public key and cipher blobs. Each ByValArray field is marshaled
 * inline as a fixed run of SizeConst elements, so a struct's native size is the sum of its fields
 * in declaration order.
 */
using System;

namespace RendaTia.MulTiCAComSrv
{
    /// <summary>
    /// 设备证书版本
    /// </summary>
    struct SKF_Version
    {
        public byte major;
        public byte minor;
    }

    struct SKF_FILEATTRIBUTE
    {
        /// <summary>
        /// With no CharSet set, these chars marshal as ANSI, so the name takes 32 single-byte chars
        /// inline.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 32)]
        public char[] FileName;
        public UInt32 FileSize;
        public UInt32 ReadRights;
        public UInt32 WriteRights;
    }

    /// <summary>
    /// 指向ECC签名值的缓冲区
    /// </summary>
    struct SKF_ECCSIGNATUREBLOB
    {
        /// <summary>
        /// 参考字节序
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 64)]
        private byte[] r;

        /// <summary>
        /// 参考字节序
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 64)]
        private byte[] s;
    }
    /// <summary>
    /// 指向ECC公钥
    /// </summary>
    struct SKF_ECCPUBLICKEYBLOB
    {
        /// <summary>
        /// Declaration order fixes native offsets: BitLen sits first, then X and Y at 64 bytes
        /// each, 132 bytes in all.
        /// </summary>
        private uint BitLen;

        /// <summary>
        /// 参考OID网站中的椭圆曲线公钥算法定义
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 64)]
        private byte[] XCoordinate;

        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 64)]
        private byte[] YCoordinate;
    }

    struct SKF_ECCCIPHERBLOB
    {
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 64)]
        private byte[] XCoordinate;

        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 64)]
        private byte[] YCoordinate;

        /// <summary>
        /// The hash is 32 bytes, after the 128 bytes of coordinates.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 32)]
        private byte[] Hash;

        private uint CipherLen;

        /// <summary>
        /// Only one cipher byte is copied inline; any further bytes are outside this layout.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 1)]
        private byte[] Cipher;
    }
}
