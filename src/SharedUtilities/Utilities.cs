/*
 * Restarts the named Windows service by running "net stop" and then "net start" as hidden child
 * processes. The start only begins after the stop process has exited.
 */
using System.Diagnostics;

namespace SharedUtilities
{
    public class Utilities
    {
        public static void TryRestartAppleMobileDeviceService()
        {

            var stopInfo = new ProcessStartInfo("net")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                Arguments = "stop \"Apple Mobile Device Service\""
            };
            var startInfo = new ProcessStartInfo("net")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                Arguments = "start \"Apple Mobile Device Service\""
            };

            // Exit codes are not inspected, and any exception is caught and ignored. The caller
            // therefore gets the same result whether or not the restart succeeded.
            try
            {
                using (var stopProcess = new Process() { StartInfo = stopInfo })
                {
                    stopProcess.Start();
                    stopProcess.WaitForExit();
                }

                using (var startProcess = new Process() { StartInfo = startInfo })
                {
                    startProcess.Start();
                    startProcess.WaitForExit();
                }
            }
            catch
            {

            }
        }
    }
}
