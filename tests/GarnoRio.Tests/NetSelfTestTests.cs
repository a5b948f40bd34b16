/*
 * Runs the service executable as a child process under mono with its self-test switches, then
 * checks, through the console output and the machine registry, that one run adds a route and an
 * NRPT rule and that the clean run takes both away again.
 */
using System.Diagnostics;
using GarnoRio.Service;
using Microsoft.Win32;
using Xunit;

namespace GarnoRio.Tests
{
    public class NetSelfTestTests
    {
        /// <summary>Runs GarnoRio.exe with the argument as a console would; returns its exit code and output.</summary>
        private static int Run(string argument, out string output)
        {
            // The assembly path is quoted so a path with spaces stays one argument to mono; the
            // switch follows unquoted.
            var start = new ProcessStartInfo("mono", "\"" + typeof(VpnService).Assembly.Location + "\" " + argument)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                // Standard output is read to its end before standard error, and both are joined
                // into one string, so the asserts can match text from either stream.
                output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void ApplyAddsRouteAndRuleThatCleanRemoves()
        {
            RunningService.Reset();
            string output;

            Assert.Equal(0, Run("--selftest-net", out output));
            Assert.Contains("Route added: 10.101.97.0/24", output);
            using (RegistryKey rule = Registry.LocalMachine.OpenSubKey(RunningService.NrptRuleKey))
            {
                Assert.Equal(new[] { ".ralnono.test" }, rule.GetValue("Name"));
            }

            Assert.Equal(0, Run("--selftest-net-clean", out output));
            Assert.Contains("Route removed: 10.101.97.0/24", output);
            Assert.Contains("NRPT rule removed.", output);
            Assert.Null(Registry.LocalMachine.OpenSubKey(RunningService.NrptRuleKey));

            // A second clean, after the route is already gone, must report the failed removal; its
            // exit code is left unchecked.
            Run("--selftest-net-clean", out output);
            Assert.Contains("Route removal failed for 10.101.97.0/24", output);
        }
    }
}
