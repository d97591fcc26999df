/*
 * Serves every class in this assembly that carries ServedClassName to COM clients, or, with a
 * register switch, writes or removes their registry and ASCOM Profile entries and exits. While
 * serving, ReferenceCountedObjectBase and ClassFactory.LockServer change the shared object and
 * lock counts and then call ExitIf. ExitIf ends Main's message loop once both counts are zero, and
 * Main then revokes its factories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using ASCOM.Utilities;
using Microsoft.Win32;

namespace ASCOM.sollavan
{
    /// <summary>
    /// The local COM server: registers the served classes, or serves them to COM clients until the
    /// last object and the last server lock are gone.
    /// </summary>
    public static class LocalServer
    {
        /// <summary>
        /// Live served objects: raised by each ReferenceCountedObjectBase constructor and lowered
        /// by its finalizer.
        /// </summary>
        private static int objects_in_use;
        /// <summary>
        /// Net count of LockServer(true) calls minus LockServer(false) calls.
        /// </summary>
        private static int server_locks;
        /// <summary>
        /// ExitIf does nothing until this is set, so counts that are already zero before Main
        /// reaches the message loop cannot end it early.
        /// </summary>
        private static bool message_loop_started;

        /// <summary>
        /// types of this assembly that carry ServedClassName
        /// </summary>
        public static List<Type> ServedClasses()
        {
            // With inherit false, a class is served only when it declares the attribute itself,
            // not when it gets it through a base class.
            return (Assembly.GetExecutingAssembly().GetTypes().Where(t => t.IsDefined(typeof(ServedClassNameAttribute), false)).ToList());
        }

        [STAThread]
        public static int Main(string[] args)
        {
            // Lower-casing makes "/REGISTER" act like "/register"; no argument at all serves, just
            // as -embedding does.
            string command = (args.Length > 0) ? args[0].ToLowerInvariant() : "";
            switch (command)
            {
                case "/register":
                case "-regserver":
                    {
                        Register(true);
                        return (0);
                    }
                case "/unregister":
                case "-unregserver":
                    {
                        Register(false);
                        return (0);
                    }
                case "":
                case "-embedding":
                    {
                        break;
                    }
                default:
                    {
                        Console.Error.WriteLine("usage: ASCOM.sollavan.exe [/register | /unregister | -embedding]");
                        return (1);
                    }
            }
            List<ClassFactory> factories = ServedClasses().Select(t => new ClassFactory(t)).ToList();
            try
            {
                foreach (ClassFactory factory in factories)
                {
                    // Each factory is registered suspended, so no client gets an object until
                    // every factory is registered and ResumeClassObjects releases them together.
                    factory.RegisterClassObject();
                }
                ClassFactory.ResumeClassObjects();
            }
            catch (DllNotFoundException)
            {
                Console.Error.WriteLine("Serving COM clients needs Windows' COM runtime.");
                return (1);
            }
            message_loop_started = true;
            // Runs without a form; the loop on this STA thread dispatches incoming COM calls until
            // ExitIf calls Application.Exit.
            Application.Run();
            foreach (ClassFactory factory in factories)
            {
                factory.RevokeClassObject();
            }
            return (0);
        }

        /// <summary>
        /// writes (or removes) the COM class entries and the ASCOM Profile entry of each served class
        /// </summary>
        public static void Register(bool register)
        {
            Profile profile = new Profile();
            profile.DeviceType = "Telescope";
            foreach (Type type in ServedClasses())
            {
                string guid = type.GUID.ToString("B").ToUpperInvariant();
                string clsid = "CLSID\\" + guid;
                string progid = Marshal.GenerateProgIdForType(type);
                // Index 0 exists because ServedClasses kept only types that declare this
                // attribute.
                string name = ((ServedClassNameAttribute)type.GetCustomAttributes(typeof(ServedClassNameAttribute), false)[0]).DisplayName;
                // Old entries are deleted on both paths, so registering again replaces them and
                // unregistering leaves none; false means a missing key is no error.
                Registry.ClassesRoot.DeleteSubKeyTree(clsid, false);
                Registry.ClassesRoot.DeleteSubKeyTree(progid, false);
                if (!register)
                {
                    profile.Unregister(progid);
                    continue;
                }
                using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(clsid))
                {
                    key.SetValue("", name);
                    key.CreateSubKey("LocalServer32").SetValue("", Assembly.GetExecutingAssembly().Location);
                    key.CreateSubKey("ProgId").SetValue("", progid);
                }
                using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(progid))
                {
                    key.SetValue("", name);
                    key.CreateSubKey("CLSID").SetValue("", guid);
                }
                profile.Register(progid, name);
            }
        }

        public static void CountObject(int change)
        {
            Interlocked.Add(ref objects_in_use, change);
        }

        public static void CountLock(int change)
        {
            Interlocked.Add(ref server_locks, change);
        }

        /// <summary>
        /// ends the message loop that Main started once no object and no lock is left
        /// </summary>
        public static void ExitIf()
        {
            // CompareExchange with 0 and 0 never changes a count but reads it atomically; <= 0
            // also covers a count that fell below zero.
            if (message_loop_started && (Interlocked.CompareExchange(ref objects_in_use, 0, 0) <= 0) && (Interlocked.CompareExchange(ref server_locks, 0, 0) <= 0))
            {
                Application.Exit();
            }
        }
    }
}
