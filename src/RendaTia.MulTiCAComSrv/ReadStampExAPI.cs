/*
 * Loads a native library from a given path and binds four of its exports to delegates, which open
 * a session, count seals, read seal data and close the session. The library stays loaded until the
 * object is finalized, and construction throws if the library or any export cannot be found. Two
 * static helpers convert between a structure and its marshaled byte layout through a temporary
 * unmanaged buffer.
 */
using System;
using System.Runtime.InteropServices;
using RendaTia.MulTiCACore;

namespace RendaTia.MulTiCAComSrv
{
    class ReadStampExAPI
    {

        /// <summary>
        /// These are bound in the constructor from hLib and are callable only while that library is
        /// still loaded.
        /// </summary>
        protected KG_InitialSession InitialSessionAPI;
        protected KG_GetSealCount GetSealCountAPI;
        protected KG_GetSealInfo GetSealInfoAPI;
        protected KG_CloseSession CloseSessionAPI;

        [DllImport("kernel32.dll")]
        static extern IntPtr LoadLibraryEx(string path, IntPtr hFile, uint dwFlags);
        [DllImport("kernel32.dll")]
        static extern IntPtr GetProcAddress(IntPtr lib, string funcName);
        [DllImport("kernel32.dll")]
        static extern bool FreeLibrary(IntPtr lib);
        IntPtr hLib = IntPtr.Zero;

        public ReadStampExAPI(string FilePath)
        {
            //从指定文件加动态库，并查找指定函数
            hLib = LoadLibraryEx(FilePath, IntPtr.Zero, 0x8);
            if (hLib != IntPtr.Zero) 
            {
                InitialSessionAPI = (KG_InitialSession)Invoke("KG_InitialSession", typeof(KG_InitialSession));
                GetSealCountAPI = (KG_GetSealCount)Invoke("KG_GetSealCount", typeof(KG_GetSealCount));
                GetSealInfoAPI = (KG_GetSealInfo)Invoke("KG_GetSealInfo", typeof(KG_GetSealInfo));
                CloseSessionAPI = (KG_CloseSession)Invoke("KG_CloseSession", typeof(KG_CloseSession));
            }
            else
            {
                Logger.Log("LoadLibrary Fail! ErrorInfo:"+FilePath);
                throw new Exception("加载[" + FilePath + "]出错.");
            }

        }
        /// <summary>
        /// Freeing the library invalidates all four delegates, so nothing may call them after
        /// finalization.
        /// </summary>
        ~ReadStampExAPI()
        {
            FreeLibrary(hLib);
        }

        /// <summary>
        /// The signatures must match the native exports exactly; a mismatch can corrupt the call at
        /// runtime rather than failing when the delegate is bound.
        /// </summary>
        protected delegate bool KG_InitialSession(out IntPtr hse);
        protected delegate int KG_GetSealCount(IntPtr hse);
        protected delegate bool KG_GetSealInfo(IntPtr hse, int Index, int Type, byte[] seal, out uint len);
        protected delegate void KG_CloseSession(IntPtr hse);

        /// <summary>
        /// GetProcAddress returns zero for a missing export, and GetDelegateForFunctionPointer then
        /// throws. The catch logs the export name and rethrows, which makes the constructor fail.
        /// </summary>
        private Delegate Invoke(string APIName, Type t)
        {
            try
            {
                //查找指定函数
                IntPtr procAddr = GetProcAddress(hLib, APIName);
                return Marshal.GetDelegateForFunctionPointer(procAddr, t);
            }
            catch
            {
                Logger.Log("InvokeReadStampAPI Fail! ErrorInfo:" + APIName);
                throw;
            }
        }

        /// <summary>
        /// The struct is copied through unmanaged memory because its marshaled layout can differ
        /// from the managed one. The size is Marshal.SizeOf, so a struct holding an int and a short
        /// with default packing gives 8 bytes.
        /// </summary>
        public static byte[] StructToBytes(Object structObj)
        {
            //得到结构体的大小
            int size = Marshal.SizeOf(structObj);
            byte[] bytes = new byte[size];

            //分配结构体大小的内存空间
            IntPtr structPtr = Marshal.AllocHGlobal(size);

            //将结构体拷到分配好的内存空间
            Marshal.StructureToPtr(structObj, structPtr, false);

            //从内存空间拷到byte数组
            Marshal.Copy(structPtr, bytes, 0, size);

            //释放内存空间
            Marshal.FreeHGlobal(structPtr);

            return bytes;
        }

        /// <summary>
        /// Returns null when the array is shorter than the structure. Extra bytes are ignored, so a
        /// 10-byte array read as an 8-byte structure uses only the first 8 bytes.
        /// </summary>
        public static Object BytesToStruct(byte[] bytes, Type type)
        {
            //得到结构体的大小
            int size = Marshal.SizeOf(type);
            if (size > bytes.Length)
            {
                return null;
            }

            //分配结构体大小的内存空间
            IntPtr structPtr = Marshal.AllocHGlobal(size);
            //将byte数组拷到分配好的内存空间
            Marshal.Copy(bytes, 0, structPtr, size);
            //将内存空间转换为目标结构体
            object obj = Marshal.PtrToStructure(structPtr, type);
            //释放内存空间
            Marshal.FreeHGlobal(structPtr);
            //返回结构体
            return obj;
        }
    }
}
