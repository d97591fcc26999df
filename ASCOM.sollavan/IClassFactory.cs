/*
 * Declares the standard COM class-factory interface, matched to its well-known GUID and
 * IUnknown-based vtable layout.
 */
using System;
using System.Runtime.InteropServices;

namespace ASCOM.sollavan
{
    [ComVisible(false), ComImport, Guid("00000001-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IClassFactory
    {
        /// <summary>
        /// Method order must match the COM vtable slots, so CreateInstance stays before LockServer.
        /// </summary>
        void CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject);
        void LockServer(bool fLock);
    }
}
