/*
 * Checks that MBSerialNumberReader.exe, run under mono, prints this machine's identifier: the
 * board serial from sysfs, or the machine id when that file is missing or empty. The expected
 * value is read the same way, and First throws when neither file has content.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Oblevan.Tests
{
    public class SerialNumberReaderTests
    {
        [Fact]
        public void PrintsThisMachinesBoardSerial()
        {
            string expected = new[] { "/sys/class/dmi/id/board_serial", "/etc/machine-id" }
                .Where(File.Exists).Select(p => File.ReadAllText(p).Trim()).First(s => s.Length > 0);
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "MBSerialNumberReader.exe") + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                Assert.Equal(expected, output.Trim());
            }
        }
    }
}
