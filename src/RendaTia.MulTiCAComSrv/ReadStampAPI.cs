/*
 * Loads a native library when constructed, turns its SKF_ReadSeal export into the protected
 * ReadSealAPI delegate for derived classes to call, and frees the library in the finalizer. If the
 * load or the lookup fails, the constructor logs the failure and throws, so a constructed instance
 * always has its delegate set. Two static helpers convert a struct to and from a byte array
 * through a temporary unmanaged buffer.
 */
using System;
using System.Runtime.InteropServices;
using RendaTia.MulTiCACore;

namespace RendaTia.MulTiCAComSrv
{
    /// <summary>表示读取印模API的常用方法</summary>
    internal class ReadStampAPI
    {
        #region Private Properties
        /// <summary>函数句柄</summary>
        private IntPtr hLib = IntPtr.Zero;
        #endregion
        #region Protected Properties
        /// <summary>读取印章</summary>
        protected SKF_ReadSeal ReadSealAPI;
        #endregion
        #region ConstructorMethod

        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryEx")]
        private static extern IntPtr LoadLibraryEx(string path, IntPtr hFile, UInt32 dwFlags);

        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress")]
        private static extern IntPtr GetProcAddress(IntPtr lib, string funcName);

        [DllImport("kernel32.dll", EntryPoint = "FreeLibrary")]
        private static extern bool FreeLibrary(IntPtr lib);

        /// <summary>初始化并加载方法动态链接库</summary>
        public ReadStampAPI(String FilePath)
        {
            // The second argument must be IntPtr.Zero. The flag changes how the library's own
            // dependencies are searched for.
            hLib = LoadLibraryEx(FilePath, IntPtr.Zero, 0x00000008);

            if (hLib != IntPtr.Zero)
            {
                // If the export is missing, Invoke throws. Construction then fails instead of
                // leaving ReadSealAPI null.
                ReadSealAPI = (SKF_ReadSeal)Invoke("SKF_ReadSeal", typeof(SKF_ReadSeal));
            }
            else
            {
                Logger.Log("LoadLibrary Fail! ErrorInfo:" + FilePath);
                throw new Exception("加载[" + FilePath + "]出错.");
            }
        }

        /// <summary>卸载方法动态链接库以释放资源</summary>
        ~ReadStampAPI()
        {
            // This runs only when the garbage collector finalizes the instance. ReadSealAPI
            // therefore stays callable only while this object is reachable.
            FreeLibrary(hLib);
        }

        #endregion

        #region Methods

        /// <summary>加载函数指针并转换为可执行程序</summary>
        private Delegate Invoke(String APIName, Type t)
        {
            try
            {
                // GetProcAddress returns IntPtr.Zero for an unknown name.
                // GetDelegateForFunctionPointer then throws, and the catch logs the name before
                // rethrowing.
                IntPtr api = GetProcAddress(hLib, APIName);
                return Marshal.GetDelegateForFunctionPointer(api, t);
            }
            catch
            {
                Logger.Log("InvokeReadStampAPI Fail! ErrorInfo:" + APIName);
                throw;
            }
        }

        /// <summary>结构体转数组</summary>
        public static Byte[] StructToBytes(Object structObj)
        {
            // The size comes from the marshalled layout. For SKF_BLOCKCIPHERPARAM it is 32 + 3 × 4
            // = 44 bytes.
            Int32 size = Marshal.SizeOf(structObj);
            Byte[] bytes = new Byte[size];
            IntPtr structPtr = Marshal.AllocHGlobal(size);

            // The buffer was just allocated and holds no structure yet, so nothing old has to be
            // released first.
            Marshal.StructureToPtr(structObj, structPtr, false);
            Marshal.Copy(structPtr, bytes, 0, size);
            Marshal.FreeHGlobal(structPtr);

            return bytes;
        }

        /// <summary>数组转结构体</summary>
        public static Object BytesToStruct(Byte[] bytes, Type type)
        {
            Int32 size = Marshal.SizeOf(type);

            // A short array returns null instead of throwing. An array longer than the size reads
            // only its first size bytes.
            if (size > bytes.Length)
            {
                return null;
            }

            IntPtr structPtr = Marshal.AllocHGlobal(size);

            Marshal.Copy(bytes, 0, structPtr, size);

            Object obj = Marshal.PtrToStructure(structPtr, type);
            Marshal.FreeHGlobal(structPtr);

            return obj;
        }

        #endregion

        #region Delegate Methods

        //读取印章
        protected delegate UInt32 SKF_ReadSeal(IntPtr hDev, Byte[] pbOutData, out UInt32 pulOutLen);

        #endregion
    }
}
