using System.Diagnostics;
using GarnoRio.Service;
using Microsoft.Win32;
using Xunit;

namespace GarnoRio.Tests
{
    public class NetSelfTestTests
    {
        private const string RuleKey = @"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters\DnsPolicyConfig\{A05C9E11-7C3A-4D2B-9F6E-AC5C1D0F0001}";

        /// <summary>Runs GarnoRio.exe with the argument as a console would; returns its exit code and output.</summary>
        private static int Run(string argument, out string output)
        {
            var start = new ProcessStartInfo("mono", "\"" + typeof(VpnService).Assembly.Location + "\" " + argument)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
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
            using (RegistryKey rule = Registry.LocalMachine.OpenSubKey(RuleKey))
            {
                Assert.Equal(new[] { ".ralnono.test" }, rule.GetValue("Name"));
            }

            Assert.Equal(0, Run("--selftest-net-clean", out output));
            Assert.Contains("Route removed: 10.101.97.0/24", output);
            Assert.Contains("NRPT rule removed.", output);
            Assert.Null(Registry.LocalMachine.OpenSubKey(RuleKey));

            Run("--selftest-net-clean", out output);
            Assert.Contains("Route removal failed for 10.101.97.0/24", output);
        }
    }
}
