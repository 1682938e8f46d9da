/*
 * Routes each native call to either a 32-bit or a 64-bit build of the same native library,
 * depending on the static isX64 flag. The two nested classes declare the same Cdecl entry points,
 * differing only in the DLL path. Every public wrapper checks the flag on each call and forwards
 * its arguments unchanged. isX64 must be set before the first call, and the callbacks passed in
 * are marshalled as function pointers so the native side can call back into managed code with
 * UTF-16 strings.
 */
using System.Runtime.InteropServices;
using System.Text;
using EnvDTE;
using EnvDTE80;

namespace VMDebugHelperVSIX2017
{
    internal class DebugHelper
    {
        /// <summary>
        /// Read on every wrapper call and never cached, so its value at call time picks the
        /// library; left false, all calls go to the 32-bit DLL.
        /// </summary>
        public static bool isX64 = false;

        /// <summary>
        /// Each DllImport path is relative and is loaded on the first call into it, so only the
        /// build that is actually called gets loaded.
        /// </summary>
        protected class DebugHelper32
        {
            [DllImport("dll/VMDebugHelper.dll", EntryPoint = "InitHandlers", CallingConvention = CallingConvention.Cdecl)]
            public static extern void InitHandlers();

            [DllImport("dll/VMDebugHelper.dll", EntryPoint = "GetVMCount", CallingConvention = CallingConvention.Cdecl)]
            public static extern int GetVMCount();

            /// <summary>
            /// str is a caller-allocated buffer and len should match its capacity, e.g. new
            /// StringBuilder(256) with len 256; the native side writes UTF-16 text into it and
            /// reports status through the out parameter.
            /// </summary>
            [DllImport("dll/VMDebugHelper.dll", EntryPoint = "GetVMInfo", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern void GetVMInfo(int idx, out int status, StringBuilder str, int len);

            [DllImport("dll/VMDebugHelper.dll", EntryPoint = "StartDebug", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern int StartDebug(int idx, string appPath, string appArgs, string appWorkDir, string appEnv, string monitorPath, string monitorArgs, [MarshalAs(UnmanagedType.FunctionPtr)] PreparedVmCallback callbackPointer);

            [DllImport("dll/VMDebugHelper.dll", EntryPoint = "StartProcess", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern int StartProcess(int idx, string appPath, string appArgs, string appWorkDir, string appEnv, [MarshalAs(UnmanagedType.FunctionPtr)] StartProcessCallback callbackPointer);

            [DllImport("dll/VMDebugHelper.dll", EntryPoint = "StopProfile", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern int StopProfile(int idx, int processId, [MarshalAs(UnmanagedType.FunctionPtr)] KillProcessCallback callbackPointer);
        }

        protected class DebugHelper64
        {
            [DllImport("dll/VMDebugHelper64.dll", EntryPoint = "InitHandlers", CallingConvention = CallingConvention.Cdecl)]
            public static extern void InitHandlers();

            [DllImport("dll/VMDebugHelper64.dll", EntryPoint = "GetVMCount", CallingConvention = CallingConvention.Cdecl)]
            public static extern int GetVMCount();

            [DllImport("dll/VMDebugHelper64.dll", EntryPoint = "GetVMInfo", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern void GetVMInfo(int idx, out int status, StringBuilder str, int len);

            [DllImport("dll/VMDebugHelper64.dll", EntryPoint = "StartDebug", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern int StartDebug(int idx, string appPath, string appArgs, string appWorkDir, string appEnv, string monitorPath, string monitorArgs, [MarshalAs(UnmanagedType.FunctionPtr)] PreparedVmCallback callbackPointer);

            [DllImport("dll/VMDebugHelper64.dll", EntryPoint = "StartProcess", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern int StartProcess(int idx, string appPath, string appArgs, string appWorkDir, string appEnv, [MarshalAs(UnmanagedType.FunctionPtr)] StartProcessCallback callbackPointer);

            [DllImport("dll/VMDebugHelper64.dll", EntryPoint = "StopProfile", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern int StopProfile(int idx, int processId, [MarshalAs(UnmanagedType.FunctionPtr)] KillProcessCallback callbackPointer);
        }

        /// <summary>
        /// The signature must match what the native side invokes; each LPWStr argument arrives as a
        /// native wide string and is converted to a managed string when the callback is entered.
        /// </summary>
        public delegate void StartProcessCallback([MarshalAs(UnmanagedType.LPWStr)] string appPath, [MarshalAs(UnmanagedType.LPWStr)] string appArgs, [MarshalAs(UnmanagedType.LPWStr)] string appWorkDir, [MarshalAs(UnmanagedType.LPWStr)] string appEnv, int processId);

        public delegate void PreparedVmCallback([MarshalAs(UnmanagedType.LPWStr)] string appPath, [MarshalAs(UnmanagedType.LPWStr)] string appArgs, [MarshalAs(UnmanagedType.LPWStr)] string appWorkDir, [MarshalAs(UnmanagedType.LPWStr)] string appEnv, [MarshalAs(UnmanagedType.LPWStr)] string ip, [MarshalAs(UnmanagedType.LPWStr)] string monPath);

        /// <summary>
        /// Receives only an integer status from the native stop operation.
        /// </summary>
        public delegate void KillProcessCallback(int status);

        /// <summary>
        /// Runs before the other calls, so that the native side is ready.
        /// </summary>
        public static void InitHandlers()
        {
            if (isX64)
                DebugHelper64.InitHandlers();
            else
                DebugHelper32.InitHandlers();
        }

        public static int GetVMCount()
        {
            if (isX64)
                return DebugHelper64.GetVMCount();
            else
                return DebugHelper32.GetVMCount();
        }

        /// <summary>
        /// Passes the caller's buffer straight through, so the text appears in the same
        /// StringBuilder the caller supplied.
        /// </summary>
        public static void GetVMInfo(int idx, out int status, StringBuilder str, int len)
        {
            if (isX64)
                DebugHelper64.GetVMInfo(idx, out status, str, len);
            else
                DebugHelper32.GetVMInfo(idx, out status, str, len);
        }

        public static int StartDebug(int idx, string appPath, string appArgs, string appWorkDir, string appEnv, string monitorPath, string monitorArgs, PreparedVmCallback callbackPointer)
        {
            if (isX64)
                return DebugHelper64.StartDebug(idx, appPath, appArgs, appWorkDir, appEnv, monitorPath, monitorArgs, callbackPointer);
            else
                return DebugHelper32.StartDebug(idx, appPath, appArgs, appWorkDir, appEnv, monitorPath, monitorArgs, callbackPointer);
        }

        /// <summary>
        /// Returns the native int result as is; no value is interpreted here.
        /// </summary>
        public static int StartProcess(int idx, string appPath, string appArgs, string appWorkDir, string appEnv, StartProcessCallback callbackPointer)
        {
            if (isX64)
                return DebugHelper64.StartProcess(idx, appPath, appArgs, appWorkDir, appEnv, callbackPointer);
            else
                return DebugHelper32.StartProcess(idx, appPath, appArgs, appWorkDir, appEnv, callbackPointer);

        }

        /// <summary>
        /// Same flag check as the other wrappers; the callback is forwarded to whichever library is
        /// selected.
        /// </summary>
        public static int StopProfile(int idx, int processId, KillProcessCallback callbackPointer)
        {
            if (isX64)
                return DebugHelper64.StopProfile(idx, processId, callbackPointer);
            else
                return DebugHelper32.StopProfile(idx, processId, callbackPointer);
        }
    }
}
