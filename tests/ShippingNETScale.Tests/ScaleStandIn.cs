/*
 * Starts python3 on stubs/scale.py with the given arguments and keeps it running until Dispose, so
 * a test can reach it over TCP or a COM port.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ShippingNETScale.Tests
{
    /// <summary>
    /// Runs stubs/scale.py, the stand-in for a scale device, in the test's working directory until disposed.
    /// </summary>
    public sealed class ScaleStandIn : IDisposable
    {
        private readonly Process process;

        public ScaleStandIn(string arguments)
        {
            var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Climbs from the output directory through its parents until one holds stubs/scale.py.
            while (!File.Exists(Path.Combine(directory.FullName, "stubs", "scale.py")))
            {
                directory = directory.Parent;
            }

            // The script path is quoted so spaces in the directory survive.
            var startInfo = new ProcessStartInfo("python3", "\"" + Path.Combine(directory.FullName, "stubs", "scale.py") + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            process = Process.Start(startInfo);
            // Blocks until the script prints its first line; anything but "ready", including no
            // output, throws.
            if (process.StandardOutput.ReadLine() != "ready")
            {
                throw new InvalidOperationException("The scale stand-in did not start: " + arguments);
            }
        }

        public void Dispose()
        {
            // WaitForExit after Kill makes Dispose return only once the process has ended.
            process.Kill();
            process.WaitForExit();
            process.Dispose();
        }
    }
}
