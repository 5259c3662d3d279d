/*
 * Bundles a device, application and container handle into one immutable value, with Empty
 * precomputed as true only when all three are zero.
 */
using System;

namespace RendaTia.MulTiCAComSrv
{
    struct SKF_HANDLE
    {
        /// <summary>
        /// default(SKF_HANDLE) also has all three handles zero, yet its Empty is false because only
        /// the constructor sets that field.
        /// </summary>
        public readonly IntPtr DeviceHandle;
        public readonly IntPtr ApplicationHandle;
        public readonly IntPtr ContainerHandle;
        public readonly bool Empty;

        public SKF_HANDLE(IntPtr DevHandle, IntPtr AppHandle, IntPtr ConHandle)
        {
            DeviceHandle = DevHandle;
            ApplicationHandle = AppHandle;
            ContainerHandle = ConHandle;
            Empty = DeviceHandle == IntPtr.Zero && ApplicationHandle == IntPtr.Zero && ContainerHandle == IntPtr.Zero;
        }
    }
}
