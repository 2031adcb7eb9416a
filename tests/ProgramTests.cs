/*
 * Run captures everything Main prints by swapping Console.Out. It restores the console and fills
 * output in a finally block, so this also happens if Main throws. The test checks that a missing
 * file gives FileOpenFailed and that a missing device gives PortIsNotFound.
 */
using System;
using System.IO;
using Xunit;

namespace Firmware_Update_Tool.Tests
{
    public class ProgramTests
    {
        public static int Run(string[] args, out string output)
        {
            TextWriter console = Console.Out;
            StringWriter writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                return Program.Main(args);
            }
            finally
            {
                Console.SetOut(console);
                output = writer.ToString();
            }
        }

        [Fact]
        public void MainReportsAMissingFileAndAMissingDevice()
        {
            string output;
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, IntelHexTests.HexLines);
            // With no port entries, the port lookup finds nothing.
            Environment.SetEnvironmentVariable("WIN32_SERIALPORT", null);

            Assert.NotEqual(0, Run(new string[] { file + ".missing" }, out output));
            Assert.Contains(ErrorCode.FileOpenFailed.ToString(), output);

            // The version is printed before the port is looked up, so "12-34" appears even though
            // the run fails.
            Assert.NotEqual(0, Run(new string[] { file }, out output));
            Assert.Contains("12-34", output);
            Assert.Contains(ErrorCode.PortIsNotFound.ToString(), output);
            File.Delete(file);
        }
    }
}
