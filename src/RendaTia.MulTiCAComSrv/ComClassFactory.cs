/*
 * Creates MulTiCA objects for COM clients. CreateInstance refuses aggregation, returns an IMulTiCA
 * pointer for requests for IMulTiCA or IUnknown, and fails with E_NOINTERFACE for any other
 * interface, while LockServer accepts calls without tracking locks.
 */
using System;
using System.Runtime.InteropServices;

namespace RendaTia.MulTiCAComSrv
{
    internal class ComClassFactory : IClassFactory
    {
        public int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject)
        {
            ppvObject = IntPtr.Zero;

            if (pUnkOuter != IntPtr.Zero)
            {
                Marshal.ThrowExceptionForHR(ComHelperClass.CLASS_E_NOAGGREGATION);
            }

            if (riid == ComHelperClass.IID_IMulTiCA || riid == ComHelperClass.IID_IUnknown)
            {
                // Both accepted IIDs get the IMulTiCA pointer, and each call builds a new MulTiCA.
                ppvObject = Marshal.GetComInterfaceForObject(new MulTiCA(), typeof(IMulTiCA));
            }
            else
            {
                Marshal.ThrowExceptionForHR(ComHelperClass.E_NOINTERFACE);
            }

            return 0;
        }

        public int LockServer(bool fLock)
        {
            return 0;
        }
    }
}
