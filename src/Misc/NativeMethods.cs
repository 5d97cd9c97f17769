/*
 * Wraps the Windows shell call that splits a command-line string into arguments. Each returned
 * native string is copied into a managed array, and the native block is then released with
 * LocalFree. The class also declares a delegate type for window-message handlers.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;

namespace Paprika.Misc
{
    [SuppressUnmanagedCodeSecurity]
    internal static class NativeMethods
    {
        [DllImport("shell32.dll", EntryPoint = "CommandLineToArgvW", CharSet = CharSet.Unicode)]
        private static extern IntPtr _CommandLineToArgvW(
            [MarshalAs(UnmanagedType.LPWStr)] String cmdLine, out Int32 numArgs);

        [DllImport("kernel32.dll", EntryPoint = "LocalFree", SetLastError = true)]
        private static extern IntPtr _LocalFree(IntPtr hMem);

        public static String[] CommandLineToArgvW(String cmdLine)
        {
            var argv = IntPtr.Zero;
            
            try
            {
                int numArgs = 0;
                // On success the shell allocates one block that holds numArgs pointers to wide
                // strings, and the finally block frees it with LocalFree.
                argv = _CommandLineToArgvW(cmdLine, out numArgs);
                
                if (argv == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }
                String[] result = new String[numArgs];
                
                for (int i = 0; i < numArgs; i++)
                {
                    // The pointers sit back to back, so entry i lies at i times the pointer size:
                    // for i = 2 in a 64-bit process that is offset 16.
                    IntPtr currArg = Marshal.ReadIntPtr(argv, i * Marshal.SizeOf(typeof(IntPtr)));

                    result[i] = Marshal.PtrToStringUni(currArg);
                }
                
                return result;
            }
            finally
            {
                _LocalFree(argv);
            }
        }

        public delegate IntPtr MessageHandler(WM uMsg, IntPtr wParam, IntPtr lParam, out bool handled);
    }
}
