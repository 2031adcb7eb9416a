/*
 * Main writes an Intel HEX file to the device over a serial port and returns 0 only if every step
 * succeeds. It parses the file named by the first argument and prints the file's version. It then
 * opens the device's port and prints the loader and device firmware versions. Finally it erases
 * the flash, writes and verifies the records, and switches the device to application mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;

namespace Firmware_Update_Tool
{
    public class Program
    {
        /// <summary>
        /// HEXファイルをデバイスへ書き込む。
        /// </summary>
        /// <param name="args">[0] : HEXファイル</param>
        /// <returns>0 : 成功</returns>
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: Firmware_Update_Tool FILE.hex");
                return 1;
            }

            List<IntelHex.Record> records;
            // Any exception from reading the file or parsing it turns into null. A missing file
            // and content that ParseAll rejects both end in FileOpenFailed.
            try
            {
                records = IntelHex.Parser.ParseAll(new List<string>(File.ReadAllLines(args[0])));
            }
            catch
            {
                records = null;
            }
            if (records == null)
            {
                Console.WriteLine(ErrorCode.FileOpenFailed);
                return 1;
            }
            Console.WriteLine("File firmware version : " + IntelHex.Parser.GetVersion(records));

            SerialPort sp;
            ErrorCode err = Firmware.IO.OpenSerialPort(out sp);
            if (err != ErrorCode.Success)
            {
                Console.WriteLine(err);
                return 1;
            }

            Console.WriteLine("Loader version : " + Firmware.IO.GetLoaderVersion(sp));
            Console.WriteLine("Device firmware version : " + Firmware.IO.GetFirmwareVersion(sp));

            // Each later step runs only if err is still Success, so err keeps the first failure,
            // and that failure is what gets printed.
            err = Firmware.IO.SendEraseAll(sp);
            if (err == ErrorCode.Success)
            {
                err = Firmware.IO.SendWriteAndVerifyFast(sp, records);
            }
            if (err == ErrorCode.Success)
            {
                err = Firmware.IO.SendSetAppModeCmd(sp);
            }
            // The port is closed whether the erase, write or mode switch failed or not.
            Firmware.IO.CloseSerialPort(sp);

            Console.WriteLine();
            Console.WriteLine(err);
            return (err == ErrorCode.Success) ? 0 : 1;
        }
    }
}
