/*
 * Talks to a serial bootloader over a USB serial port. It finds the port whose Windows PnP device
 * ID carries HDSW41_4K_ID and opens it at 115200 baud 8N1. It then exchanges framed commands to
 * read versions, erase flash, write flash and read it back. Each request is header 0xAA, a
 * two-byte payload count, the command byte and its arguments, sent through writeData. Replies are
 * collected by ReadDataAll, with the length worked out by Command.GetReceiveCount. The
 * write-and-verify methods follow every write with a Read command on the same SerialPort and
 * compare the returned bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

// portへアクセスするためのクラス
using System.Management;
using System.IO.Ports;
using System.Threading;

namespace Firmware_Update_Tool
{
    /// <summary>
    /// Results of the serial operations: Success is 1, None (0) stands for an unspecified error,
    /// and each negative value names one failure; the methods here test results against Success, so
    /// any other value counts as failure.
    /// </summary>
    public enum ErrorCode
    {
        Success = 1,            // 成功
        None = 0,               // 何らかのエラー

        // エラーが検出できないもの
        PortIsNotFound = -1,    // シリアルポートが見つからない
        PortOpenFailed = -2,   // ポートを開けませんでした。
        PortIsNotOpened = -3,   // ポートが開いていない
        NoSendData = -4,        // 送信すべきデータがない
        DataSendFailed = -5,    // 送信に失敗した。
        FileOpenFailed = -6,    // ファイルを開けない。
        AddressFormatException =-7,//アドレスの位置が違う。
        SendDataSizeOver = -8,  // 送信データのサイズが大きい
        ReadDataSizeOver = -9,  //　データの受信サイズが大きい
        ReadDataFailed = -10,    // データの受信に失敗した。
        WriteDataFailed = -11,    // データの書き込みに失敗した。
        EraseFailed = -12,

    }

    /// <summary>
    /// Holds the device's USB ID, the command set and the flash addresses, with all serial work in
    /// the static IO class; it keeps no instance state.
    /// </summary>
    public class Firmware
    {
        /// <summary>
        /// デバイスのUSB ID
        /// </summary>
        private const string HDSW41_4K_ID = "VID_0584&PID_0077";

        /// <summary>
        /// コマンド書式
        /// </summary>
        public class Command
        {
            /// <summary>
            /// Command codes sent as the byte after the count field; Erase and Write replies echo
            /// the code back, and SendEraseCmd and SendWriteCmd check that echo.
            /// </summary>
            public const byte GetVersion = 0x0B;
            public const byte CheckMode = 0x0E;
            public const byte SetAppMode = 0x0F;
            public const byte Erase = 0x11;
            public const byte Read = 0x12;
            public const byte Write = 0x13;

            /// <summary>
            /// Every request frame starts with this byte.
            /// </summary>
            public const byte Header = 0xAA;
            public const byte MaxLength = 0x88;// 136Byteの意味

            /// <summary>
            /// The header byte plus the two count bytes; GetReceiveCount adds it to the reply
            /// payload size.
            /// </summary>
            public const byte HeaderLength = 3;

            /// <summary>
            /// Bytes after the count field for each command, which is the value written into that
            /// field: 1 is the command byte alone, 5 adds a four-byte address (Erase), and 7 adds
            /// the address and a two-byte count (Read, and Write before its data, which
            /// SendWriteCmd adds on top).
            /// </summary>
            private static Dictionary<byte, short> payloadWriteByteTable = new Dictionary<byte, short>
            {
                {GetVersion, 1},
                {CheckMode,1},
                {SetAppMode, 1},
                {Erase,5},        // 指定したアドレスから(128ブロックを消去する。Addressでの指定)
                {Read,7},        // 指定したアドレスからcountバイトだけ読み込む。(Addressでの指定)
                {Write,7},       // 指定したアドレスからcountバイト書き込む。(考慮)
            };
            /// <summary>
            /// Reply payload size for each command, not counting the three header and count bytes
            /// or any data read back; Erase and Write replies are checked as ending in the echoed
            /// command and a status byte, which is what their 2 covers.
            /// </summary>
            private static Dictionary<byte, int> payloadReadByteTable = new Dictionary<byte, int>
            {
                {GetVersion, 4},
                {CheckMode ,3},
                {SetAppMode,2},
                {Erase,2},
                {Read,8},
                {Write,2},
            };

            /// <summary>
            /// Returns the payload count for cmd, or 0 for a code not in the table, in which case
            /// the frame's count field would be zero.
            /// </summary>
            public static short GetCmdCount(byte cmd)
            {
                short value;
                if (payloadWriteByteTable.TryGetValue(cmd, out value) == true)
                {
                    return value;
                }
                return 0;
            }

            /// <summary>
            /// Builds the first three frame bytes. BitConverter writes the short in host byte
            /// order, so on a little-endian host GetVersion gives AA 01 00, matching the frame
            /// layouts in the method summaries below.
            /// </summary>
            public static byte[] GetHeaderAndCountBytes(byte cmd)
            {
                List<byte> list = new List<byte>();
                list.Add(Header);
                list.AddRange(BitConverter.GetBytes(GetCmdCount(cmd)));
                return list.ToArray();
            }

            /// <summary>
            /// Total reply length to wait for is the table value plus HeaderLength plus readCount.
            /// For example, reading 2 bytes gives 8 + 3 + 2 = 13, and readCount 0 gives 11, which
            /// the verify methods use as the offset where returned data starts. Unknown commands
            /// give 0.
            /// </summary>
            public static int GetReceiveCount(byte cmd,int readCount)
            {
                int value;
                if (payloadReadByteTable.TryGetValue(cmd, out value) == true)
                {
                    return value + HeaderLength + readCount;
                }
                return 0;
            }
        }

        /// <summary>
        /// ROMのアドレス情報
        /// </summary>
        public enum Address : int
        {
            /// <summary>
            /// Flash block start addresses; SendEraseAll erases each one, and SA9 is also where
            /// GetFirmwareVersion and IntelHex.Parser.GetVersion take the two version bytes.
            /// </summary>
            SA8     = 0x00000000 + 0x4000,
            SA9     = 0x00000000 + 0x10000,
            SA10    = 0x00000000 + 0x20000,
            SA11    = 0x00000000 + 0x30000
        }

        /// <summary>
        /// Static serial routines that all work on a SerialPort the caller has opened; because
        /// ReadDataAll just takes the next bytes in the receive buffer, each reply has to be read
        /// before the next command's reply can be read.
        /// </summary>
        public static class IO
        {
            /// <summary>
            /// 応答を待つ時間(ms)
            /// </summary>
            private const int ReadTimeout = 5000;

            /// <summary>
            /// 見つかったポートの中からHDSW41-4Kのものを見つけ、返す。
            /// </summary>
            /// <returns></returns>
            public static SerialPort FindDevice()
            {
                // indow Management Instrumentation (WMI)　を使用
                ManagementClass mcPort = new ManagementClass("Win32_SerialPort");

                // WMI lists serial ports through Win32_SerialPort; with none present there is
                // nothing to match.
                if (mcPort.GetInstances().Count == 0)
                {
                    return null;
                }

                foreach (ManagementObject mo in mcPort.GetInstances())
                {
                    // ポート名を取得
                    string[] pnpId = ((string)mo.GetPropertyValue("PNPDeviceID")).Split('\\');


                    // PNPDeviceID has the form USB\vid&pid\instance; only USB entries with at
                    // least three parts whose second part equals HDSW41_4K_ID match.
                    if (pnpId.Length > 2 && pnpId[0] == "USB")
                    {
                        // The first match is returned, built from its DeviceID (a port name such
                        // as COM3), neither configured nor opened; any later matches are ignored.
                        if (pnpId[1] == HDSW41_4K_ID)
                        {
                            // 見つかったので、復帰
                            return new SerialPort((string)mo.GetPropertyValue("DeviceID"));
                        }
                    }
                }
                // No USB serial port matched.
                return null;
            }

            /// <summary>
            /// Same search as FindDevice but keeps going after the first match: sp gets the first
            /// matching port (unopened) and the return value is the number of matches, so none can
            /// be told apart from several; with no ports sp stays null and 0 is returned.
            /// </summary>
            public static int FindDevices(out SerialPort sp)
            {
                
                sp = null;
                int count = 0;

                // indow Management Instrumentation (WMI)　を使用
                ManagementClass mcPort = new ManagementClass("Win32_SerialPort");

                if (mcPort.GetInstances().Count == 0)
                {
                    return 0;
                }

                foreach (ManagementObject mo in mcPort.GetInstances())
                {
                    // ポート名を取得
                    string[] pnpId = ((string)mo.GetPropertyValue("PNPDeviceID")).Split('\\');


                    if (pnpId.Length > 2 && pnpId[0] == "USB")
                    {
                        if (pnpId[1] == HDSW41_4K_ID)
                        {
                            // Only the first match is kept; later ones just raise the count.
                            if (sp == null)
                            {
                                
                                // 見つかったので、復帰
                                sp = new SerialPort((string)mo.GetPropertyValue("DeviceID"));
                            }
                            count++;
                        }
                    }
                }
                return count;
            }

            #region シリアルポートの接続

            /// <summary>
            /// シリアルポートを開く。
            /// </summary>
            /// <param name="sp">見つかったポート（がセットされる）</param>
            /// <returns></returns>
            public static ErrorCode OpenSerialPort(out SerialPort sp)
            {
                // sp keeps the found port even when Open fails below, so on PortOpenFailed the
                // caller still holds an unopened port.
                sp = FindDevice();
                if (sp == null)
                {
                    return ErrorCode.PortIsNotFound;
                }


                //見つかった箇所で初期化を行う。
                sp.BaudRate = 115200;
                // Port settings are 115200 baud, 8 data bits, no parity, one stop bit and no flow
                // control, all set before Open so the port opens with them.
                sp.DataBits = 8;
                sp.Parity = Parity.None;
                sp.StopBits = StopBits.One;
                sp.Handshake = Handshake.None;

                // ポートを開く
                try
                {
                    // Any exception from Open is turned into PortOpenFailed.
                    sp.Open();
                }
                catch
                {
                    return ErrorCode.PortOpenFailed;
                }

                return ErrorCode.Success;
            }

            /// <summary>
            /// Opens a port the caller already has, such as the one from FindDevices, with the same
            /// settings as the other overload; a null port gives PortIsNotFound.
            /// </summary>
            public static ErrorCode OpenSerialPort(SerialPort sp)
            {
                if (sp == null)
                {
                    return ErrorCode.PortIsNotFound;
                }


                //見つかった箇所で初期化を行う。
                sp.BaudRate = 115200;
                sp.DataBits = 8;
                sp.Parity = Parity.None;
                sp.StopBits = StopBits.One;
                sp.Handshake = Handshake.None;

                // ポートを開く
                try
                {
                    sp.Open();
                }
                catch
                {
                    return ErrorCode.PortOpenFailed;
                }

                return ErrorCode.Success;
            }

            /// <summary>
            /// Serialポートを閉じるメソッド
            /// </summary>
            /// <param name="sp"></param>
            public static void CloseSerialPort(SerialPort sp)
            {
                try
                {
                    // Close and Dispose run only for an open port; any exception, including one
                    // from a null sp, is swallowed, so the call never reports failure.
                    if (sp.IsOpen)
                    {
                        sp.Close();
                        sp.Dispose();
                    }
                }
                catch
                {
                }
            }
            #endregion

            #region 各コマンドを送信するメソッド

            /// <summary>
            /// バージョン情報を取得するコマンドを送信するメソッド
            /// Command:[AA][01][00][0B]
            /// </summary>
            /// <param name="sp"></param>
            /// <returns></returns>
            public static ErrorCode SendGetVersionCmd(SerialPort sp)
            {
                // Only sends; the 4 + 3 = 7 byte reply is read by GetLoaderVersion.
                List<byte> data = new List<byte>();
                byte cmd = Command.GetVersion;

                data.AddRange(Command.GetHeaderAndCountBytes(cmd));


                data.Add(cmd);

                return writeData(sp, data.ToArray());
            }

            public static string GetLoaderVersion(SerialPort sp)
            {
                // Returns null if the request cannot be sent.
                if (SendGetVersionCmd(sp) != ErrorCode.Success)
                {
                    return null;
                }

                // Waits for 7 bytes; the last two are formatted as hex in received order, so bytes
                // 01 02 give 01-02.
                List<byte> recvData = new List<byte>(ReadDataAll(sp, Command.GetReceiveCount(Command.GetVersion,0)));

                return BitConverter.ToString(recvData.GetRange(recvData.Count - 2, 2).ToArray());

            }

            /// <summary>
            /// モードを確認する命令を送信する。
            /// Command:[AA][01][00][0E]
            /// </summary>
            /// <param name="sp"></param>
            /// <returns></returns>
            public static ErrorCode SendCheckModeCmd(SerialPort sp)
            {
                // Only sends; the 3 + 3 = 6 byte reply is left for the caller to read with
                // ReadDataAll.
                List<byte> data = new List<byte>();
                byte cmd = Command.CheckMode;

                data.AddRange(Command.GetHeaderAndCountBytes(cmd));


                data.Add(cmd);

                return writeData(sp, data.ToArray());
            }

            /// <summary>
            /// アプリケーションモードを設定する命令を実行する。
            /// Command:[AA][01][00][0F]
            /// </summary>
            /// <param name="sp"></param>
            /// <returns></returns>
            public static ErrorCode SendSetAppModeCmd(SerialPort sp)
            {
                // Only sends; the 2 + 3 = 5 byte reply is left for the caller to read.
                List<byte> data = new List<byte>();
                byte cmd = Command.SetAppMode;

                data.AddRange(Command.GetHeaderAndCountBytes(cmd));


                data.Add(cmd);

                return writeData(sp, data.ToArray());
            }

            /// <summary>
            /// Eraseコマンドを送信する。
            /// Eraseコマンドでは、長さが変動するためと、フレームタイプが送信と受信で異なるため、メソッド内で受信処理を行う。
            /// Command : [AA][05][00][11][XX][XX][XX][XX]
            /// </summary>
            /// <param name="sp"></param>
            /// <returns></returns>
            public static ErrorCode SendEraseCmd(SerialPort sp, uint address)
            {
                List<byte> data = new List<byte>();
                byte cmd = Command.Erase;
                int recvCount;

                // The frame is 8 bytes: header, count 5 in two bytes, the command and the four
                // address bytes.
                data.AddRange(Command.GetHeaderAndCountBytes(cmd));


                data.Add(cmd);

                // The address goes out in host byte order, low byte first on a little-endian host.
                data.AddRange(BitConverter.GetBytes(address));

                // データを送信
                ErrorCode err = writeData(sp, data.ToArray());

                // The reply is awaited even when sending failed, which then means waiting out the
                // read timeout; in that case the send error is what gets returned.
                byte[] recvBuf = ReadDataAll(sp, Command.GetReceiveCount(cmd, 0));

                // recvCount is 5, so index 3 holds the echoed command and index 4 the status byte.
                recvCount = Command.GetReceiveCount(cmd, 0);
                // After a successful send, a missing reply, a different echoed command or a nonzero
                // status byte is a failure.
                if ((err == ErrorCode.Success) && ((recvBuf == null) || (recvBuf.Length != recvCount) || (recvBuf[recvCount - 2] != cmd) || (recvBuf[recvCount - 1] != 0)))
                {
                    return ErrorCode.EraseFailed;
                }
                return err;
            }

            /// <summary>
            /// 全領域に対してEraseコマンドを送信する。
            /// </summary>
            /// <param name="sp"></param>
            /// <returns></returns>
            public static ErrorCode SendEraseAll(SerialPort sp)
            {
                // Enum.GetValues lists Address in ascending value order, so blocks are erased from
                // 0x4000 up to 0x30000; the first failure stops the loop and is returned.
                foreach (Address value in Enum.GetValues(typeof(Address)))
                {
                    ErrorCode err = SendEraseCmd(sp, (uint)value);

                    if (err != ErrorCode.Success)
                    {
                        return err;
                    }
                }

                return ErrorCode.Success;
            }

            /// <summary>
            /// Readコマンドを送信する。
            /// Command : [AA][07][00][12][XX][XX][XX][XX][XX][XX]
            /// </summary>
            /// <param name="sp"></param>
            /// <returns></returns>
            public static ErrorCode SendReadCmd(SerialPort sp, uint address, short count)
            {
                // Only sends the request; the caller must read the reply of 11 + count bytes,
                // whose data starts at offset 11.
                List<byte> data = new List<byte>();
                byte cmd = Command.Read;

                // At most 128 bytes per read; a larger request is refused before anything is sent.
                if (count > 0x80)
                {
                    return ErrorCode.SendDataSizeOver;
                }


                data.AddRange(Command.GetHeaderAndCountBytes(cmd));


                data.Add(cmd);

                data.AddRange(BitConverter.GetBytes(address));  // Add address
                // count goes out as two bytes in host byte order, completing the 7-byte payload of
                // command, address and count.
                data.AddRange(BitConverter.GetBytes(count));    // Add count
                    
                return writeData(sp, data.ToArray());

            }

            /// <summary>
            /// Writeコマンドを送信する。
            /// Writeコマンドでは、長さが変動するためと、フレームタイプが送信と受信で異なるため、メソッド内で受信処理を行う。
            /// Command : [AA][(data.Length + cmd + address + dataLeng)][13][XX][XX][XX][XX][Len][Len][Data]..[Data]
            /// </summary>
            /// <param name="sp"></param>
            /// <returns></returns>
            public static ErrorCode SendWriteCmd(SerialPort sp, uint address, List<byte> data)
            {
                List<byte> sendData = new List<byte>();
                byte cmd = Command.Write;
                int recvCount;
                ErrorCode err;

                byte dataLen;
                short len;//2byte

                // The count field covers command, address, length and data, so it is 7 +
                // data.Count; 16 data bytes give 23 and a 26-byte frame in all.
                len = (short)(data.Count + Command.GetCmdCount(Command.Write));

                recvCount = Command.GetReceiveCount(Command.Write, 0);

                // More than 128 data bytes is refused with nothing sent; an empty list still sends
                // a frame with data length 0.
                if (data.Count > 0x80)
                {
                    return ErrorCode.SendDataSizeOver;
                }
                else
                {
                    // The cast keeps every bit here because the count is at most 128.
                    dataLen = (byte)data.Count;

                    sendData.Add(Command.Header);
                    sendData.AddRange(BitConverter.GetBytes(len));

                    sendData.Add(cmd);

                    sendData.AddRange(BitConverter.GetBytes(address));  // Add address

                    // dataLen goes out as a short, the two length bytes of the frame comment.
                    sendData.AddRange(BitConverter.GetBytes((short)dataLen));  // Add data length

                    sendData.AddRange(data);    // Add data

                    err = writeData(sp, sendData.ToArray());

                    // The 5-byte reply must end with the echoed command and a status of 0; as with
                    // Erase, it is read even if sending failed, and the send error is then
                    // returned.
                    byte[] recvBuf = ReadDataAll(sp, recvCount);

                    if ((err == ErrorCode.Success) && ((recvBuf == null) || (recvBuf.Length != recvCount) || (recvBuf[recvCount-2] != cmd) || (recvBuf[recvCount-1] != 0)))
                    {
                        return ErrorCode.WriteDataFailed;
                    }
                }

                return err;
            }

            /// <summary>
            /// Writes data, then reads the same range back with a Read command and compares byte
            /// for byte; a mismatch gives WriteDataFailed, while a failed write returns the write's
            /// own code.
            /// </summary>
            public static ErrorCode SendWriteAndVerifyCmd(SerialPort sp, uint address, List<byte> data)
            {
                ErrorCode err = ErrorCode.None;

                err = SendWriteCmd(sp, address, data);
                if (err != ErrorCode.Success)
                {
                    return err;
                }

                SendReadCmd(sp, address, (short)data.Count);

                // The read-back reply is 11 + data.Count bytes, with the data starting at offset
                // 11.
                List<byte> buffer = (new List<byte>(ReadDataAll(sp,Command.GetReceiveCount(Command.Read,data.Count)))).
                                    GetRange(Command.GetReceiveCount(Command.Read,0), data.Count);

                if (data.SequenceEqual(buffer) == false)
                {
                    return ErrorCode.WriteDataFailed;

                }


                return ErrorCode.Success;

            }

            /// <summary>
            /// Writes data in chunks of divide bytes at consecutive addresses, with no read-back.
            /// divide must be positive and at most 128, because SendWriteCmd refuses larger chunks.
            /// For example, 300 bytes with divide 128 go out as 128 at address, 128 at address+128
            /// and 44 at address+256.
            /// </summary>
            public static ErrorCode SendWriteAll(SerialPort sp, uint address, List<byte> data, int divide)
            {
                ErrorCode err;

                for (int i = 0; i < data.Count; i += divide)
                {
                    // Shortens the last chunk to what is left; divide keeps that smaller value,
                    // but the loop ends right after.
                    if (i + divide > data.Count)
                    {
                        divide = data.Count - i;
                    }
                    List<byte> buffer = data.GetRange(i, divide);

                    err = SendWriteCmd(sp, (uint)(address + i), buffer);
                    if (err != ErrorCode.Success)
                    {
                        // Every write error, SendDataSizeOver included, is reported as
                        // WriteDataFailed.
                        return ErrorCode.WriteDataFailed;
                    }

                }
                return ErrorCode.Success;
            }

            /// <summary>
            /// Same chunking as SendWriteAll, but each chunk is read back and compared right after
            /// it is written, so the first bad chunk stops the run before the next one is sent.
            /// </summary>
            public static ErrorCode SendWriteAndVerify(SerialPort sp, uint address, List<byte> data, int divide)
            {
                ErrorCode err;

                for (int i = 0; i < data.Count; i += divide)
                {
                    if (i + divide > data.Count)
                    {
                        divide = data.Count - i;
                    }
                    List<byte> buffer = data.GetRange(i, divide);

                    err = SendWriteCmd(sp, (uint)(address + i), buffer);
                    if (err != ErrorCode.Success)
                    {
                        return ErrorCode.WriteDataFailed;
                    }

                    SendReadCmd(sp, (uint)(address + i), (short)divide);

                    // The reply holds 11 leading bytes followed by divide data bytes, and only the
                    // data part is kept for the comparison.
                    List<byte> recvBuf = (new List<byte>(ReadDataAll(sp, Command.GetReceiveCount(Command.Read, divide)))).
                                        GetRange(Command.GetReceiveCount(Command.Read, 0), divide);

                    // receive
                    if (buffer.SequenceEqual<byte>(recvBuf) == false)
                    {
                        return ErrorCode.WriteDataFailed;
                    }
                }
                return ErrorCode.Success;
            }

            /// <summary>
            /// Writes and verifies each data record on its own at the absolute address the parser
            /// gave it; records of other types are skipped, since ParseAll has already added the
            /// extended linear base to the data record addresses.
            /// </summary>
            public static ErrorCode SendWriteAndVerify(SerialPort sp, List<IntelHex.Record> recordList)
            {
                foreach (IntelHex.Record record in recordList)
                {
                    if (record.RecordType == IntelHex.RecordType.Data)
                    {
                        if (SendWriteCmd(sp, record.Address, record.DataList) != ErrorCode.Success)
                        {
                            return ErrorCode.WriteDataFailed;
                        }

                        // データがあっているか。
                        SendReadCmd(sp, record.Address, record.Length);

                        List<byte> recvBuf = (new List<byte>(ReadDataAll(sp, 
                                                Command.GetReceiveCount(Command.Read, record.Length)))).
                                            GetRange(Command.GetReceiveCount(Command.Read,0),record.Length);

                        // receive
                        if (record.DataList.SequenceEqual<byte>(recvBuf) == false)
                        {
                            return ErrorCode.WriteDataFailed;
                        }
                    }
                }
                return ErrorCode.Success;
            }

            /// <summary>
            /// Merges runs of contiguous data records into blocks of at most 128 bytes, then writes
            /// and verifies each block, which cuts the number of round trips. For example, eight
            /// 16-byte records at 0x4000 through 0x4070 fill one 128-byte block. The ninth, at
            /// 0x4080, would make 144 bytes, so the block is flushed and the ninth starts a new
            /// one.
            /// </summary>
            public static ErrorCode SendWriteAndVerifyFast(SerialPort sp, List<IntelHex.Record> recordList)
            {
                List<byte> buffer = new List<byte>();
                // preAddress and preByteCount describe the block held in buffer: its start address
                // and its length so far.
                short preByteCount = 0;
                uint preAddress = 0;

                foreach (IntelHex.Record record in recordList)
                {
                    if (record.RecordType == IntelHex.RecordType.Data)
                    {
                        if (buffer.Count == 0)
                        {
                            buffer.AddRange(record.DataList);
                            preByteCount = record.Length;
                            preAddress = record.Address;
                        }
                        else if ((record.Address == preAddress + preByteCount) && (preByteCount + record.Length <= 0x80))
                        {
                            // The record continues the block exactly and still fits within 128
                            // bytes, so it is appended.
                            buffer.AddRange(record.DataList);
                            preByteCount += record.Length;
                        }
                        else
                        {
                            // A gap in addresses or a full block: write and verify the held block,
                            // then start a new one from this record.
                            if (SendWriteCmd(sp, preAddress, buffer) != ErrorCode.Success)
                            {
                                return ErrorCode.WriteDataFailed;
                            }

                            // データがあっているか。
                            SendReadCmd(sp, preAddress, preByteCount);

                            List<byte> recvBuf = (new List<byte>(ReadDataAll(sp, Command.GetReceiveCount(Command.Read, preByteCount)))).
                                        GetRange(Command.GetReceiveCount(Command.Read, 0), preByteCount);

                            // receive
                            if (buffer.SequenceEqual<byte>(recvBuf) == false)
                            {
                                return ErrorCode.WriteDataFailed;
                            }

                            // One dot per verified block as console progress.
                            System.Console.Write(".");

                            buffer.Clear();

                            buffer.AddRange(record.DataList);
                            preByteCount = record.Length;
                            preAddress = record.Address;
                        }
                    }
                }


                // 最後の残りを送信。
                if (buffer.Count != 0)
                {
                    // The last block is written only here, because no following record triggers
                    // its flush inside the loop.
                    if (SendWriteCmd(sp, preAddress, buffer) != ErrorCode.Success)
                    {
                        return ErrorCode.WriteDataFailed;
                    }

                    // データがあっているか。
                    SendReadCmd(sp, preAddress, preByteCount);

                    List<byte> recvBuf = (new List<byte>(ReadDataAll(sp,
                                            Command.GetReceiveCount(Command.Read, preByteCount)))).
                                        GetRange(Command.GetReceiveCount(Command.Read, 0), preByteCount);

                    // receive
                    if (buffer.SequenceEqual<byte>(recvBuf) == false)
                    {
                        return ErrorCode.WriteDataFailed;
                    }

                    System.Console.Write(".");
                }

                return ErrorCode.Success;
            }

            /// <summary>
            /// ファームウェアのバージョン情報を取得するメソッド
            /// アドレスはSA9
            /// </summary>
            /// <param name="sp"></param>
            /// <returns></returns>
            public static string GetFirmwareVersion(SerialPort sp)
            {
                // Reads two bytes at SA9 and shows them reversed, so bytes 05 01 become 01-05, the
                // same format IntelHex.Parser.GetVersion gives for a parsed file.
                short count = 2;

                SendReadCmd(sp, (uint)Address.SA9, count);

                List<byte> recvBuf = (new List<byte>( ReadDataAll(sp, Command.GetReceiveCount(Command.Read,count)))).
                                    GetRange(Command.GetReceiveCount(Command.Read,0), count);               // Read command of receive count = 8 byte.
                recvBuf.Reverse();
                return BitConverter.ToString(recvBuf.ToArray());

            }

            #endregion

            #region 内部で使うメソッド

            /// <summary>
            /// Serial受信の待ち受け
            /// </summary>
            /// <param name="sp">対象となるポートのインスタンス</param>
            /// <param name="count">読み込むサイズ</param>
            /// <returns></returns>
            public static byte[] ReadDataAll(SerialPort sp, int count)
            {
                // Polls every millisecond until at least count bytes are buffered, then reads
                // count bytes into a new array; extra bytes stay buffered for the next call. Any
                // exception, such as one from a closed port, gives null.
                try
                {
                    // A reply that is not complete within ReadTimeout gives null, as a read error does.
                    DateTime limit = DateTime.Now.AddMilliseconds(ReadTimeout);
                    while (sp.BytesToRead < count)
                    {
                        if (DateTime.Now > limit)
                        {
                            return null;
                        }
                        Thread.Sleep(1);
                    }

                    byte[] buf = new byte[count];

                    sp.Read(buf, 0, buf.Length);

                    return buf;
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// Serial送信
            /// </summary>
            /// <param name="sp"></param>
            /// <param name="buffer"></param>
            /// <returns></returns>
            private static ErrorCode writeData(SerialPort sp, byte[] buffer)
            {
                // Shared sender for every command: a closed port or an empty buffer is reported
                // without writing, and any exception from Write becomes DataSendFailed.
                if (sp.IsOpen == false)
                {
                    return ErrorCode.PortIsNotOpened;
                }

                if ((buffer == null) || (buffer.Length == 0))
                {
                    return ErrorCode.NoSendData;
                }

                try
                {
                    sp.Write(buffer, 0, buffer.Length);
                }
                catch
                {
                    return ErrorCode.DataSendFailed;
                }
                return ErrorCode.Success;
            }
            #endregion

        }
    }
}
