/*
 * Parses Intel HEX text lines into Record objects with absolute 32-bit addresses for the flash
 * writer in Firmware.IO, and reads the version bytes from a parsed file. ParseAll runs ParseLine
 * on each line and folds extended linear address records into the addresses of later data records.
 * It also checks each line's checksum and stops at the end-of-file record.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Firmware_Update_Tool
{
    public class IntelHex
    {
        /// <summary>
        /// One parsed line. Address holds the 16-bit field until ParseAll adds the extended linear
        /// base. DataStr keeps the raw data hex, which ParseAll reads for address records.
        /// </summary>
        public class Record
        {
            public byte Length = 0x00;
            public uint Address = 0x00;
            public byte RecordType = 0x00;
            public List<byte> DataList = new List<byte>();
            public string DataStr = null;
            public byte CheckSum = 0x00;
        }

        public class RecordType
        {
            public const byte Address_ESA = 0x02;
            public const byte Address_ELA = 0x04;
            public const byte Data = 0x00;
            public const byte EndOfFile = 0x01;
        }

        public class Parser
        {
            public static List<Record> ParseAll(List<string> strList)
            {
                List<Record> list = new List<Record>();
                Record recTmp;
                // Upper address base from the latest extended linear address record, starting at
                // 0.
                uint elaAddress = 0x00000000;

                foreach(string str in strList)
                {
                    recTmp = ParseLine(str);
                    // ParseLine returns null for a line that does not start with a colon, and the
                    // whole file is rejected.
                    if (recTmp == null)
                    {
                        return null;
                    }
                    if(recTmp.RecordType == RecordType.EndOfFile)
                    {
                        break;
                    }
                    // Extended segment address records are not supported and reject the whole
                    // file.
                    if(recTmp.RecordType == RecordType.Address_ESA)
                    {
                        return null;
                    }
                    if (recTmp.RecordType == RecordType.Address_ELA)
                    {
                        // An ELA record carries the upper 16 bits: data 0001 gives a base of
                        // 0x10000, added to each later data record's address.
                        elaAddress = Convert.ToUInt16(recTmp.DataStr, 16) * 0x10000u;
                    }
                    else
                    {
                        recTmp.Address += elaAddress;
                    }

                    // The sum of all bytes after the colon, checksum included, must be 0 modulo
                    // 256; one bad line discards the whole list.
                    if (CheckSUM(str) == false)
                    {
                        list = null;
                        break;
                    }
                    list.Add(recTmp);
                }
                return list;
            }

            private static Record ParseLine(string str)
            {
                if (str.StartsWith(":") == false)
                {
                    return null;
                }

                Record rec = new Record();

                // Fixed field positions: length at 1, address at 3, type at 7, data from 9,
                // checksum in the last two characters; bad hex makes Convert throw, and ParseAll
                // does not catch it.
                rec.Length = Convert.ToByte(str.Substring(1, 2), 16);
                rec.Address = Convert.ToUInt16(str.Substring(3, 4), 16);
                rec.RecordType = Convert.ToByte(str.Substring(7, 2), 16);
                rec.DataStr = str.Substring(9, rec.Length * 2);

                for(UInt16 i=0;i< rec.Length; i++)
                {
                    byte data = Convert.ToByte(rec.DataStr.Substring(i * 2, 2), 16);
                    rec.DataList.Add(data);
                }
                rec.CheckSum = Convert.ToByte(str.Substring(str.Length - 2, 2), 16);

                return rec;
            }

            private static bool CheckSUM(string str)
            {
                int sum = 0;

                // For example, :00000001FF sums to 0x100, which is 0 modulo 256.
                for (int i = 1; i < str.Length; i += 2)
                {
                    sum += Convert.ToInt32(str.Substring(i, 2), 16);
                }
                return (sum % 256)==0;
            }

            public static string GetVersion(List<Record> recordList)
            {
                string str = null;
                foreach (Record rec in recordList)
                {
                    // Uses the first record starting exactly at SA9 (0x10000) and reverses its
                    // first two bytes, as GetFirmwareVersion does; returns null if no record
                    // starts there.
                    if (rec.Address == (uint)Firmware.Address.SA9)
                    {
                        List<byte> buf = rec.DataList.GetRange(0, 2);
                        buf.Reverse();

                        str = BitConverter.ToString(buf.ToArray());
                        break;
                    }
                }
                return str;
            }
        }
    }
}
