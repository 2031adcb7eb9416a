// Stand-in for the device's boot loader (USB ID VID_0584&PID_0077), which this machine lacks.
// It answers the boot loader's frames on a serial port, over a flash of 0x40000 bytes kept in
// memory, and writes a line for each request on standard error.
using System;
using System.IO.Ports;

namespace Device
{
    public class BootLoader
    {
        public const int FlashSize = 0x40000;
        public static readonly byte[] LoaderVersion = { 0x01, 0x05 };

        public byte[] Flash = new byte[FlashSize];
        public byte Mode = 0;   // 0 : loader, 1 : application

        private SerialPort port;

        /// <summary>
        /// Command : Device PORT
        /// </summary>
        public static void Main(string[] args)
        {
            new BootLoader(args[0]).Run();
        }

        public BootLoader(string portName)
        {
            Array.Fill(Flash, (byte)0xFF);
            port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
            port.Open();
        }

        /// <summary>
        /// Request : [AA][n][n][cmd][payload], Reply : [AA][n][n][cmd][status][...], n counts from cmd on.
        /// Answers until the port closes.
        /// </summary>
        public void Run()
        {
            try
            {
                while (true)
                {
                    byte[] header = Read(3);
                    byte[] reply = Answer(Read(header[1] | (header[2] << 8)));

                    port.Write(new byte[] { 0xAA, (byte)reply.Length, (byte)(reply.Length >> 8) }, 0, 3);
                    port.Write(reply, 0, reply.Length);
                }
            }
            catch (InvalidOperationException)
            {
                // the port was closed
            }
        }

        private byte[] Read(int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count; )
            {
                read += port.Read(buffer, read, count - read);
            }
            return buffer;
        }

        private byte[] Answer(byte[] request)
        {
            byte cmd = request[0];
            uint address = (request.Length >= 5) ? BitConverter.ToUInt32(request, 1) : 0;
            int count = (request.Length >= 7) ? BitConverter.ToUInt16(request, 5) : 0;
            bool ok = true;
            byte[] reply;

            switch (cmd)
            {
                case 0x0B:  // GetVersion : [0B][status][version][version]
                    reply = new byte[4];
                    LoaderVersion.CopyTo(reply, 2);
                    break;
                case 0x0E:  // CheckMode : [0E][status][mode]
                    reply = new byte[3];
                    reply[2] = Mode;
                    break;
                case 0x0F:  // SetAppMode : [0F][status]
                    reply = new byte[2];
                    Mode = 1;
                    break;
                case 0x11:  // Erase [address] : [11][status], up to the next 64 KiB boundary
                    reply = new byte[2];
                    ok = (request.Length == 5) && (address < FlashSize);
                    if (ok == true)
                    {
                        Array.Fill(Flash, (byte)0xFF, (int)address, 0x10000 - (int)(address % 0x10000));
                    }
                    break;
                case 0x12:  // Read [address][count] : [12][status][address][count][data]
                    reply = new byte[8 + count];
                    ok = (request.Length == 7) && (address + count <= FlashSize);
                    if (ok == true)
                    {
                        Array.Copy(request, 1, reply, 2, 6);
                        Array.Copy(Flash, address, reply, 8, count);
                    }
                    break;
                case 0x13:  // Write [address][length][data] : [13][status]; flash that is not erased refuses
                    reply = new byte[2];
                    ok = (request.Length == 7 + count) && (address + count <= FlashSize) &&
                         (Array.FindIndex(Flash, (int)address, count, b => b != 0xFF) < 0);
                    if (ok == true)
                    {
                        Array.Copy(request, 7, Flash, address, count);
                    }
                    break;
                default:
                    reply = new byte[2];
                    ok = false;
                    break;
            }
            reply[0] = cmd;
            reply[1] = (byte)((ok == true) ? 0 : 1);

            Console.Error.WriteLine("cmd {0:X2} address {1:X5} count {2} status {3}", cmd, address, count, reply[1]);
            return reply;
        }
    }
}
