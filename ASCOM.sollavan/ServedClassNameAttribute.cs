using System;
using System.Runtime.InteropServices;

namespace ASCOM.sollavan
{
    /// <summary>
    /// Marks a class that the local server serves, with the name shown in the ASCOM Chooser.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServedClassNameAttribute : Attribute
    {
        public ServedClassNameAttribute(string servedClassName)
        {
            DisplayName = servedClassName;
        }

        public string DisplayName { get; private set; }
    }

    /// <summary>
    /// Base of the served classes: counts each object in the local server while it lives, so the
    /// server can end once the last one is gone.
    /// </summary>
    [ComVisible(false)]
    public class ReferenceCountedObjectBase
    {
        public ReferenceCountedObjectBase()
        {
            LocalServer.CountObject(1);
        }

        ~ReferenceCountedObjectBase()
        {
            LocalServer.CountObject(-1);
            LocalServer.ExitIf();
        }
    }
}
