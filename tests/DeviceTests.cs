/*
 * DeviceFixture uses socat to make a linked pair of pseudo-terminals in a temp folder and runs a
 * BootLoader on one end on a background thread. Each test points WIN32_SERIALPORT at the other
 * end, using the device's USB ID, so that Firmware.IO finds and opens it. The tests then send
 * commands through Firmware.IO and check the results against the BootLoader's in-memory Flash and
 * Mode. The fixture is shared by every test in the class, so flash contents and mode carry over
 * from one test to the next. For that reason tests reset Mode, fill Flash or erase before they
 * rely on them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Device;
using Xunit;

namespace Firmware_Update_Tool.Tests
{
    /// <summary>
    /// socat でつないだ疑似端末の一方で、デバイスのスタンドインが応答する。
    /// </summary>
    public class DeviceFixture : IDisposable
    {
        public string Folder = Directory.CreateTempSubdirectory().FullName;
        public Process Socat;
        public BootLoader Device;

        public DeviceFixture()
        {
            // With raw and echo=0, bytes pass through the pair unchanged and are not echoed back.
            // The link names give both ends fixed paths inside Folder.
            Socat = Process.Start("socat", "pty,raw,echo=0,link=" + Folder + "/device pty,raw,echo=0,link=" + Folder + "/port");
            // This waits at most 100 × 50 ms = 5 s for both links to appear. If they do not
            // appear, the loop just ends and the constructor below gets a path that may not exist.
            for (int i = 0; (i < 100) && ((File.Exists(Folder + "/device") && File.Exists(Folder + "/port")) == false); i++)
            {
                Thread.Sleep(50);
            }

            Device = new BootLoader(Folder + "/device");
            // Run loops until its port throws InvalidOperationException. The thread is a
            // background thread so it cannot keep the test process alive.
            Thread thread = new Thread(Device.Run);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Dispose()
        {
            // WaitForExit lets socat end before the folder holding its links is deleted.
            Socat.Kill();
            Socat.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }

    public class DeviceTests : IClassFixture<DeviceFixture>, IDisposable
    {
        private DeviceFixture fixture;
        private SerialPort sp;

        public DeviceTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
            // xUnit builds a new instance for each test, so every test starts with the right port
            // entry. This matters because one test rewrites the entry to a path that does not
            // exist.
            Environment.SetEnvironmentVariable("WIN32_SERIALPORT", fixture.Folder + "/port=USB\\VID_0584&PID_0077\\1");
        }

        /// <summary>
        /// Closes the port a test left open, so the next test can open the same pseudo-terminal
        /// again.
        /// </summary>
        public void Dispose()
        {
            if (sp != null)
            {
                Firmware.IO.CloseSerialPort(sp);
            }
        }

        private void Open()
        {
            // Asserting here stops a test at once if the port cannot be found or opened.
            Assert.Equal(ErrorCode.Success, Firmware.IO.OpenSerialPort(out sp));
        }

        private static List<byte> Bytes(int count)
        {
            // Byte i is i*7 truncated to 8 bits. For example, index 37 gives 259, which becomes 3.
            // So the data is not a plain count.
            return Enumerable.Range(0, count).Select(i => (byte)(i * 7)).ToList();
        }

        private List<byte> Flash(uint address, int count)
        {
            // Reads device memory directly, bypassing the serial protocol.
            return fixture.Device.Flash.Skip((int)address).Take(count).ToList();
        }

        private byte CheckMode()
        {
            Assert.Equal(ErrorCode.Success, Firmware.IO.SendCheckModeCmd(sp));
            // BootLoader puts the mode as the last byte of the CheckMode reply, so Last() returns
            // 0 for loader mode or 1 for application mode.
            return Firmware.IO.ReadDataAll(sp, Firmware.Command.GetReceiveCount(Firmware.Command.CheckMode, 0)).Last();
        }

        [Fact]
        public void MainWritesTheFileAndSwitchesToApplicationMode()
        {
            string output;
            string file = Path.Combine(fixture.Folder, "firmware.hex");
            File.WriteAllLines(file, IntelHexTests.HexLines);
            // Another test may have left the device in application mode.
            fixture.Device.Mode = 0;

            Assert.Equal(0, ProgramTests.Run(new string[] { file }, out output));
            Assert.Contains(ErrorCode.Success.ToString(), output);
            // HexLines put the bytes 0x00 to 0x1F at 0x4000.
            Assert.Equal(Enumerable.Range(0, 0x20).Select(i => (byte)i), Flash(0x4000, 0x20));
            Assert.Equal(new byte[] { 0x34, 0x12, 0xAA, 0x55 }, Flash((uint)Firmware.Address.SA9, 4));

            // Main は SetAppMode の応答を読まずにポートを閉じる。
            Open();
            // Main leaves the SetAppMode reply unread in the pseudo-terminal. Draining it here
            // makes the CheckMode read start at its own reply.
            Firmware.IO.ReadDataAll(sp, Firmware.Command.GetReceiveCount(Firmware.Command.SetAppMode, 0));
            Assert.Equal(1, CheckMode());
            // LoaderVersion {0x01, 0x05} formats as "01-05".
            Assert.Equal(BitConverter.ToString(BootLoader.LoaderVersion), Firmware.IO.GetLoaderVersion(sp));
            // The device version matches the file version, because the same bytes now sit at SA9
            // in flash.
            Assert.Equal(IntelHex.Parser.GetVersion(IntelHex.Parser.ParseAll(new List<string>(IntelHexTests.HexLines))),
                         Firmware.IO.GetFirmwareVersion(sp));
        }

        [Fact]
        public void OpenSerialPortOpensTheDevicesPortAndCloseSerialPortClosesIt()
        {
            Open();
            Assert.True(sp.IsOpen);
            Firmware.IO.CloseSerialPort(sp);
            Assert.False(sp.IsOpen);

            // FindDevice returns a port that is not yet open. The SerialPort overload opens it,
            // and a null port gives PortIsNotFound.
            sp = Firmware.IO.FindDevice();
            Assert.Equal(ErrorCode.Success, Firmware.IO.OpenSerialPort(sp));
            Assert.True(sp.IsOpen);
            Assert.Equal(ErrorCode.PortIsNotFound, Firmware.IO.OpenSerialPort((SerialPort)null));

            // The ID matches, so a port is found, but the path does not exist. This separates
            // PortOpenFailed from PortIsNotFound.
            Environment.SetEnvironmentVariable("WIN32_SERIALPORT", fixture.Folder + "/none=USB\\VID_0584&PID_0077\\1");
            SerialPort missing;
            Assert.Equal(ErrorCode.PortOpenFailed, Firmware.IO.OpenSerialPort(out missing));
        }

        [Fact]
        public void CheckModeAnswersLoaderModeUntilSetAppMode()
        {
            fixture.Device.Mode = 0;
            Open();

            Assert.Equal(0, CheckMode());
            Assert.Equal(ErrorCode.Success, Firmware.IO.SendSetAppModeCmd(sp));
            Firmware.IO.ReadDataAll(sp, Firmware.Command.GetReceiveCount(Firmware.Command.SetAppMode, 0));
            Assert.Equal(1, CheckMode());
        }

        [Fact]
        public void EraseClearsFromEachAddressToTheNextBlock()
        {
            // Zeros make every byte that an erase sets to 0xFF visible.
            Array.Fill(fixture.Device.Flash, (byte)0);
            Open();

            // BootLoader erases from the address up to the next 64 KiB boundary, so erasing SA10
            // at 0x20000 clears 0x20000 to 0x2FFFF. The bytes just outside, 0x1FFFF and 0x30000,
            // stay 0.
            Assert.Equal(ErrorCode.Success, Firmware.IO.SendEraseCmd(sp, (uint)Firmware.Address.SA10));
            Assert.All(Flash(0x20000, 0x10000), b => Assert.Equal(0xFF, b));
            Assert.Equal(0, fixture.Device.Flash[0x1FFFF]);
            Assert.Equal(0, fixture.Device.Flash[0x30000]);

            // EraseAll leaves 0x0000 to 0x3FFF as they were and clears the 0x3C000 bytes from
            // 0x4000 to the end of the 0x40000-byte flash.
            Assert.Equal(ErrorCode.Success, Firmware.IO.SendEraseAll(sp));
            Assert.All(Flash(0x4000, 0x3C000), b => Assert.Equal(0xFF, b));
            Assert.Equal(0, fixture.Device.Flash[0x3FFF]);

            // 0x50000 is past FlashSize, so the device answers status 1, which maps to
            // EraseFailed.
            Assert.Equal(ErrorCode.EraseFailed, Firmware.IO.SendEraseCmd(sp, 0x50000));
            // FindDevice's port was never opened, so the call fails before anything is sent.
            Assert.Equal(ErrorCode.PortIsNotOpened, Firmware.IO.SendEraseCmd(Firmware.IO.FindDevice(), (uint)Firmware.Address.SA8));
        }

        [Fact]
        public void ReadCmdReadsFlashUpTo0x80Bytes()
        {
            // Writes the data directly into flash, so only the read path is tested.
            Bytes(0x80).CopyTo(fixture.Device.Flash, 0x20000);
            Open();

            Assert.Equal(ErrorCode.Success, Firmware.IO.SendReadCmd(sp, 0x20000, 0x80));
            byte[] recvBuf = Firmware.IO.ReadDataAll(sp, Firmware.Command.GetReceiveCount(Firmware.Command.Read, 0x80));
            // GetReceiveCount with a count of 0 is the reply length without data, so skipping that
            // many bytes leaves just the data.
            Assert.Equal(Bytes(0x80), recvBuf.Skip(Firmware.Command.GetReceiveCount(Firmware.Command.Read, 0)));

            Assert.Equal(ErrorCode.SendDataSizeOver, Firmware.IO.SendReadCmd(sp, 0x20000, 0x81));

            // 期待より短い応答は待ちきれずに null になり、残りは次に読める。
            Assert.Equal(ErrorCode.Success, Firmware.IO.SendReadCmd(sp, 0x20000, 0x10));
            Assert.Null(Firmware.IO.ReadDataAll(sp, Firmware.Command.GetReceiveCount(Firmware.Command.Read, 0x11)));
            Assert.Equal(Bytes(0x10), Firmware.IO.ReadDataAll(sp, Firmware.Command.GetReceiveCount(Firmware.Command.Read, 0x10)).Skip(Firmware.Command.GetReceiveCount(Firmware.Command.Read, 0)));
        }

        [Fact]
        public void WriteCmdAndWriteAllStoreTheData()
        {
            Open();
            // BootLoader refuses to write over bytes that are not 0xFF, and earlier tests may have
            // left data in this block.
            Assert.Equal(ErrorCode.Success, Firmware.IO.SendEraseCmd(sp, (uint)Firmware.Address.SA10));

            Assert.Equal(ErrorCode.Success, Firmware.IO.SendWriteCmd(sp, 0x20000, Bytes(0x80)));
            Assert.Equal(Bytes(0x80), Flash(0x20000, 0x80));
            // 300 bytes in chunks of 0x80 are sent as 0x80 + 0x80 + 0x2C.
            Assert.Equal(ErrorCode.Success, Firmware.IO.SendWriteAll(sp, 0x21000, Bytes(300), 0x80));
            Assert.Equal(Bytes(300), Flash(0x21000, 300));

            Assert.Equal(ErrorCode.SendDataSizeOver, Firmware.IO.SendWriteCmd(sp, 0x22000, Bytes(0x81)));
            // 0x20000 was written above and not erased since, so the device refuses the write.
            Assert.Equal(ErrorCode.WriteDataFailed, Firmware.IO.SendWriteCmd(sp, 0x20000, Bytes(0x10)));
            Assert.Equal(ErrorCode.PortIsNotOpened, Firmware.IO.SendWriteCmd(Firmware.IO.FindDevice(), 0x22000, Bytes(0x10)));
        }

        [Fact]
        public void WriteAndVerifyStoreAndCompareTheData()
        {
            List<IntelHex.Record> records = IntelHex.Parser.ParseAll(new List<string>(IntelHexTests.HexLines));
            Open();
            // Earlier tests may have written into these regions.
            Assert.Equal(ErrorCode.Success, Firmware.IO.SendEraseAll(sp));

            Assert.Equal(ErrorCode.Success, Firmware.IO.SendWriteAndVerifyCmd(sp, 0x20000, Bytes(0x10)));
            Assert.Equal(ErrorCode.Success, Firmware.IO.SendWriteAndVerify(sp, 0x21000, Bytes(300), 0x80));
            Assert.Equal(ErrorCode.Success, Firmware.IO.SendWriteAndVerify(sp, records));
            Assert.Equal(Bytes(0x10), Flash(0x20000, 0x10));
            Assert.Equal(Bytes(300), Flash(0x21000, 300));
            // records[4] is the data record at SA9.
            Assert.Equal(records[4].DataList, Flash((uint)Firmware.Address.SA9, 4));

            // 消去していない領域への書き込みは照合で失敗する。
            Assert.Equal(ErrorCode.WriteDataFailed, Firmware.IO.SendWriteAndVerifyCmd(sp, 0x20000, Bytes(0x11).Skip(1).ToList()));
        }

        [Fact]
        public void WriteAndVerifyFastMergesContiguousRecordsUpTo0x80Bytes()
        {
            // 0x10, 0x0C, 0x10 x 7 : 0x8C バイト連続
            List<IntelHex.Record> records = new List<IntelHex.Record>();
            // The records run back to back from 0x20000. The 0x80 mark falls 4 bytes into the
            // ninth record (0x7C + 4), so a merge capped at 0x80 cannot simply take whole records.
            // Only the final flash contents are checked.
            uint address = 0x20000;
            foreach (int length in new int[] { 0x10, 0x0C, 0x10, 0x10, 0x10, 0x10, 0x10, 0x10, 0x10 })
            {
                IntelHex.Record record = new IntelHex.Record();
                record.Address = address;
                record.Length = (byte)length;
                record.DataList = Bytes(length);
                records.Add(record);
                address += (uint)length;
            }
            Open();
            Assert.Equal(ErrorCode.Success, Firmware.IO.SendEraseCmd(sp, (uint)Firmware.Address.SA10));

            Assert.Equal(ErrorCode.Success, Firmware.IO.SendWriteAndVerifyFast(sp, records));
            Assert.Equal(records.SelectMany(r => r.DataList), Flash(0x20000, 0x8C));
        }
    }
}
