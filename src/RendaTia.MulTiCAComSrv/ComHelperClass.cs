/*
 * Holds the identifiers, flag values and ole32 entry points a local COM server needs: GUIDs for
 * the MulTiCA class and interfaces, the standard IUnknown and IClassFactory IIDs, the HRESULTs the
 * factory throws, and P/Invoke declarations for registering, revoking and securing class objects.
 * The string forms exist because attribute arguments must be constants, while the Guid fields
 * serve runtime comparisons.
 */
using System;
using System.Runtime.InteropServices;

namespace RendaTia.MulTiCAComSrv
{
    internal static class ComHelperClass
    {
        /// <summary>
        /// 声明COM服务的接口ID(IID)
        /// </summary>
        public const String s_IID_IMulTiCA = "94BC5F92-861D-4E40-9CFF-BEC911F8AE48";
        public static readonly Guid IID_IMulTiCA = new Guid(s_IID_IMulTiCA);
        public const String s_CLSID_MulTiCA = "27540C02-1841-4C0E-8E2A-5FB7F8EA7A58";
        public static readonly Guid CLSID_MulTiCA = new Guid(s_CLSID_MulTiCA);
        public const String s_IID_IMulTiCAEvent = "7FE32A1D-F239-45ad-8188-89738C6EDB6F";

        public const String s_IID_IClassFactory = "00000001-0000-0000-C000-000000000046";
        public static readonly Guid IID_IClassFactory = new Guid(s_IID_IClassFactory);
        public static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");

        /// <summary>
        /// These are the authentication level, impersonation level and capability values for
        /// CoInitializeSecurity, and the context and registration values for CoRegisterClassObject;
        /// the EOAC values are separate bits and can be ORed together.
        /// </summary>
        public const int RPC_C_AUTHN_LEVEL_PKT_PRIVACY = 6;
        public const int RPC_C_IMP_LEVEL_IDENTIFY = 2;
        public const int CLSCTX_LOCAL_SERVER = 0x4;
        public const int REGCLS_MULTIPLEUSE = 1;
        public const int EOAC_DISABLE_AAA = 0x1000;  
        public const int EOAC_NO_CUSTOM_MARSHAL = 0x2000;
        public const int EOAC_SECURE_REFS = 0x2;

        /// <summary>
        /// The hex literals exceed int.MaxValue, so unchecked is needed, and the cast keeps their
        /// bit pattern as negative ints.
        /// </summary>
        public const int CLASS_E_NOAGGREGATION = unchecked( (int) 0x80040110 );
        public const int E_NOINTERFACE         = unchecked( (int) 0x80004002 );

        /// <summary>
        /// The Guid is marshaled as a pointer to the struct, which matches a REFCLSID parameter.
        /// The returned lpdwRegister cookie is the value CoRevokeClassObject takes.
        /// </summary>
        [DllImport("ole32.dll")]
        public static extern int CoRegisterClassObject([MarshalAs(UnmanagedType.LPStruct)] Guid rclsid, [MarshalAs(UnmanagedType.IUnknown)] Object pUnk, uint dwClsContext, uint flags, out uint lpdwRegister);

        [DllImport("ole32.dll")]
        public static extern int CoRevokeClassObject(uint dwRegister);

        [DllImport("ole32.dll")]
        public static extern int CoInitializeSecurity(IntPtr securityDescriptor, int cAuth, IntPtr asAuthSvc, IntPtr reserved, uint AuthLevel, uint ImpLevel, IntPtr pAuthList, uint Capabilities, IntPtr reserved3);
    }
}
