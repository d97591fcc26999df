using System;
using System.Runtime.InteropServices;

namespace ASCOM.sollavan
{
    /// <summary>
    /// COM class factory for one served type: creates its objects for COM clients.
    /// </summary>
    [ComVisible(true)]
    public class ClassFactory : IClassFactory
    {
        private const int CLASS_E_NOAGGREGATION = unchecked((int)0x80040110);
        private const uint CLSCTX_LOCAL_SERVER = 4;
        private const uint REGCLS_MULTIPLEUSE = 1;
        private const uint REGCLS_SUSPENDED = 4;

        private readonly Type class_type;
        private uint cookie;

        [DllImport("ole32.dll")]
        private static extern int CoRegisterClassObject([In] ref Guid rclsid, [MarshalAs(UnmanagedType.IUnknown)] object pUnk, uint dwClsContext, uint flags, out uint lpdwRegister);

        [DllImport("ole32.dll")]
        private static extern int CoRevokeClassObject(uint dwRegister);

        [DllImport("ole32.dll")]
        private static extern int CoResumeClassObjects();

        public ClassFactory(Type class_type_)
        {
            class_type = class_type_;
        }

        /// <summary>
        /// creates an object of the served type and returns the interface pointer asked for by riid
        /// </summary>
        public void CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject)
        {
            ppvObject = IntPtr.Zero;
            if (pUnkOuter != IntPtr.Zero)
            {
                throw (new COMException("Aggregation is not supported", CLASS_E_NOAGGREGATION));
            }
            object served_object = Activator.CreateInstance(class_type);
            IntPtr unknown = Marshal.GetIUnknownForObject(served_object);
            try
            {
                Marshal.ThrowExceptionForHR(Marshal.QueryInterface(unknown, ref riid, out ppvObject));
            }
            finally
            {
                Marshal.Release(unknown);
            }
        }

        /// <summary>
        /// counts server locks up and down; the server ends when none is left and no object lives
        /// </summary>
        public void LockServer(bool fLock)
        {
            LocalServer.CountLock(fLock ? 1 : -1);
            LocalServer.ExitIf();
        }

        /// <summary>
        /// registers this factory with COM, suspended until ResumeClassObjects
        /// </summary>
        public bool RegisterClassObject()
        {
            Guid clsid = class_type.GUID;
            return (CoRegisterClassObject(ref clsid, this, CLSCTX_LOCAL_SERVER, REGCLS_MULTIPLEUSE | REGCLS_SUSPENDED, out cookie) == 0);
        }

        public bool RevokeClassObject()
        {
            return (CoRevokeClassObject(cookie) == 0);
        }

        public static bool ResumeClassObjects()
        {
            return (CoResumeClassObjects() == 0);
        }
    }
}
