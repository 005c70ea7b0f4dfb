/*
 * What net48 and Polyfill lack of the newer .NET APIs the code calls, and one correction to
 * Polyfill: Environment.ProcessPath reads the process's main module, which is the runtime's own
 * binary when a host such as Mono runs BlueBat.exe.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Polyfills
{
    static partial class Polyfill
    {
        /// <summary>Makes Environment.ProcessPath return the path of the BlueBat assembly.</summary>
        internal static void UseOwnExePath() => processPath = typeof(BlueBat.Program).Assembly.Location;

        extension(Environment)
        {
            /// <summary>Milliseconds since an arbitrary start, without wrapping.</summary>
            public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
        }

        extension(Marshal)
        {
            public static int GetLastPInvokeError() => Marshal.GetLastWin32Error();
        }

        extension(FileInfo file)
        {
            /// <summary>Moves the file, replacing the destination when overwrite is set.</summary>
            public void MoveTo(string destination, bool overwrite)
            {
                if (overwrite && File.Exists(destination)) File.Delete(destination);
                file.MoveTo(destination);
            }
        }
    }
}
