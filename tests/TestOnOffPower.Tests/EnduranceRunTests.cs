/*
 * Runs the built program against a device that can be made to stop answering, then checks the
 * levels it printed, its exit code and its log. Run copies the program and its driver assembly
 * into a temporary directory, writes config.ini with the device address and a destination folder,
 * and starts the program through a shell. It records each printed level and can switch off ping
 * replies inside the program's namespace after a chosen number of lows. MovedLog reads the log
 * back from the destination folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace TestOnOffPower.Tests
{
    // Each test runs the built program 100 times faster under faketime, in a network namespace of its own
    // where 127.0.0.1 (the device in config.ini) answers ping until the test switches that off. timeout
    // ends a run that hangs, mono included, after 4 minutes, so that its test fails.
    public class EnduranceRunTests
    {
        const string OK = "OK: Device is online", Error = "Error: Power on but can not see device online";
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own random directory and
        /// its own list of levels.
        /// </summary>
        readonly string exeDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly List<string> levels = new List<string>();

        int Run(string setup, int lowsBeforePingOff = 0)
        {
            Directory.CreateDirectory(Path.Combine(exeDir, "dest"));
            foreach (var name in new[] { "TestOnOffPower.exe", "NationalInstruments.DAQmx.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(exeDir, name));
            // The second line is the folder the log is expected to end up in.
            File.WriteAllLines(Path.Combine(exeDir, "config.ini"), new[] { "deviceip:127.0.0.1", Path.Combine(exeDir, "dest") });
            var start = new ProcessStartInfo("unshare", $"-n sh -c 'ip link set lo up && {setup} exec timeout -s KILL 240 faketime -f \"+0 x100\" mono TestOnOffPower.exe'")
                { WorkingDirectory = exeDir, UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var program = Process.Start(start))
            {
                program.OutputDataReceived += (sender, e) =>
                {
                    if (e.Data == null) return;
                    levels.Add(e.Data.Split(' ').Last());
                    // With the default of 0, the pre-decrement gives -1 and then lower values, so
                    // it never reaches 0 and ping stays on. With 2, the second low reaches 0.
                    if (e.Data.EndsWith(" low") && --lowsBeforePingOff == 0)
                        Process.Start("nsenter", $"-t {program.Id} -n sysctl -qw net.ipv4.icmp_echo_ignore_all=1").WaitForExit();
                };
                program.BeginOutputReadLine();
                // WaitForExit without a timeout also waits until the redirected output has been
                // read to its end.
                program.WaitForExit();
                return program.ExitCode;
            }
        }

        IEnumerable<string> MovedLog() =>
            File.ReadAllLines(Path.Combine(exeDir, "dest", "Log.txt")).Select(line => line.Substring(line.IndexOf(' ') + 1));

        [Fact]
        public void EnduranceRunLogsThirtyOnlineWindowsAndMovesTheLog()
        {
            Directory.CreateDirectory(Path.Combine(exeDir, "dest"));
            // The old log must be replaced, since the test later expects only OK lines.
            File.WriteAllText(Path.Combine(exeDir, "dest", "Log.txt"), "earlier run");
            Assert.Equal(1, Run(""));
            // 61 alternating levels give 31 highs and 30 lows.
            Assert.Equal(Enumerable.Range(0, 61).Select(i => i % 2 == 0 ? "high" : "low"), levels);
            Assert.Equal(Enumerable.Repeat(OK, 30), MovedLog());
            Assert.False(File.Exists(Path.Combine(exeDir, "Log.txt")));
        }

        [Fact]
        public void DeviceOfflineAtStartIsRefused()
        {
            Assert.Equal(0, Run("sysctl -qw net.ipv4.icmp_echo_ignore_all=1 &&"));
            Assert.Equal(new[] { "high" }, levels);
            Assert.Equal(new[] { "Device is not online. Please power on device" }, File.ReadAllLines(Path.Combine(exeDir, "Log.txt")));
            Assert.Empty(Directory.GetFiles(Path.Combine(exeDir, "dest")));
        }

        [Fact]
        public void DeviceDroppingOutIsLoggedAsErrors()
        {
            // Ping stops after the second low, so only the first window is online.
            Assert.Equal(0, Run("", lowsBeforePingOff: 2));
            Assert.Equal(new[] { OK }.Concat(Enumerable.Repeat(Error, 29)), MovedLog());
        }
    }
}
