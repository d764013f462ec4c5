using System;
using System.Runtime.InteropServices;
using CommunicationServer.Protocols.Interfaces;

namespace CommunicationServer.Protocols
{
    /// <summary>
    /// Wraps a DLL loaded by path so its DllRegisterServer export can be probed. m_ModuleHandle is
    /// zero whenever loading failed or Close has run; subclasses set it in their constructors.
    /// </summary>
    public abstract class COMHelperBase : ICOMHelper
    {
        protected IntPtr m_ModuleHandle;
        private readonly string m_FilePath;

        //Keep this string like it is. This is the firendly name for the method to use.
        private const string DllRegisterServer = "DllRegisterServer";

        protected abstract void Close();
        protected abstract bool MethodExists(string methodName);

        public COMHelperBase(string filePath)
        {
            m_FilePath = filePath;
        }

        /// <summary>
        /// Close runs from both finalizers and from Dispose, so every Close must tolerate a zero
        /// handle and reset it to zero after freeing.
        /// </summary>
        ~COMHelperBase()
        {
            Close();
        }

        protected void SelfRegister()
        {
            RegistryHelper.CallSelfRegistration(m_ModuleHandle, m_FilePath, true);
        }

        protected void SelfUnregister()
        {
            RegistryHelper.CallSelfRegistration(m_ModuleHandle, m_FilePath, false);
        }

        //Keep this string like it is. This is the firendly name for the method to use.
        private const string DllUnregisterServer = "DllUnregisterServer";

        /// <summary>
        /// True only when the library loaded and exports DllRegisterServer; a failed load reports
        /// false rather than throwing.
        /// </summary>
        protected bool ShouldSelfRegister()
        {
            return MethodExists(DllRegisterServer);
        }

        #region ICOMHelper Members

        /// <summary>
        /// Frees the library now; finalization is skipped because the handle is already released.
        /// </summary>
        void IDisposable.Dispose()
        {
            Close();
            GC.SuppressFinalize(this);
        }

        void ICOMHelper.Close()
        {
            Close();
        }

        void ICOMHelper.SelfRegister()
        {
            SelfRegister();
        }

        void ICOMHelper.SelfUnregister()
        {
            SelfUnregister();
        }

        bool ICOMHelper.ShouldSelfRegister()
        {
            return ShouldSelfRegister();
        }

        #endregion
    }

    public class COMHelper : COMHelperBase
    {
        /// <summary>
        /// Loads the specified class DLL
        /// </summary>
        /// <returns>Module handle</returns>
        /// <param name="lpFileName">Class DLL to be loaded</param>
        [DllImport("coredll.dll", SetLastError = true)]
        private static extern IntPtr LoadLibraryW([MarshalAs(UnmanagedType.LPWStr)]string lpFileName);

        /// <summary>
        /// Frees the specified class DLL
        /// </summary>
        /// <returns>State bool</returns>
        /// <param name="hModule">Module handle for the class to be unloaded</param>
        [DllImport("coredll.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Gets the entry point for the specified class dll
        /// </summary>
        /// <returns>entry point address or zero</returns>
        /// <param name="hModule">Module handle for the class</param>
        /// <param name="procName">Method name. (Text to be type casted to char *)</param>
        [DllImport("coredll.dll", SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, [MarshalAs(UnmanagedType.LPStr)]string procName);

        public COMHelper(string filePath) : base(filePath)
        {
            m_ModuleHandle = LoadLibraryW(filePath);
        }

        ~COMHelper()
        {
            Close();
        }

        /// <summary>
        /// Zeroing the handle after FreeLibrary keeps a second call, such as a finalizer after
        /// Dispose, from freeing it twice.
        /// </summary>
        protected override void Close()
        {
            if (m_ModuleHandle == IntPtr.Zero)
                return;

            FreeLibrary(m_ModuleHandle);
            m_ModuleHandle = IntPtr.Zero;
        }

        protected override bool MethodExists(string methodName)
        {
            if (m_ModuleHandle == IntPtr.Zero)
                return false;

            var procAddress = GetProcAddress(m_ModuleHandle, methodName);
            return procAddress != IntPtr.Zero;
        }
    }

    public class COMHelperFactory
    {
        /// <summary>
        /// Windows CE gets the coredll.dll imports and every other platform the kernel32 ones,
        /// behind the same ICOMHelper.
        /// </summary>
        internal static ICOMHelper CreateComHelper(string fileWithPath)
        {
            if (Environment.OSVersion.Platform == PlatformID.WinCE)
            {
                return new COMHelper(fileWithPath);
            }
            return new COMHelperPC(fileWithPath);
        }
    }

    public class COMHelperPC : COMHelperBase
    {
        [DllImport("kernel32", SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string lpFileName);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Default DllImport marshaling passes procName as an ANSI string, the form GetProcAddress
        /// takes.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        public COMHelperPC(string filePath) : base(filePath)
        {
            m_ModuleHandle = LoadLibraryW(filePath);
        }

        ~COMHelperPC()
        {
            Close();
        }

        protected override void Close()
        {
            if (m_ModuleHandle == IntPtr.Zero)
                return;

            FreeLibrary(m_ModuleHandle);
            m_ModuleHandle = IntPtr.Zero;
        }

        protected override bool MethodExists(string methodName)
        {
            if (m_ModuleHandle == IntPtr.Zero)
                return false;

            var procAddress = GetProcAddress(m_ModuleHandle, methodName);
            return procAddress != IntPtr.Zero;
        }
    }
}
