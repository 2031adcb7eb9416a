/*
 * Tests run one at a time because they all share the process-wide WIN32_SERIALPORT and a single
 * device. FindDevices counts only the ports whose PNP ID carries the device's VID/PID and returns
 * the first of them.
 */
using System;
using System.IO.Ports;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Firmware_Update_Tool.Tests
{
    public class FirmwareTests
    {
        [Fact]
        public void FindDevicesCountsThePortsWithTheDeviceId()
        {
            // Two of the four entries match; /tmp/a comes first, so it is the port returned.
            Environment.SetEnvironmentVariable("WIN32_SERIALPORT",
                "/dev/ttyS0=ACPI\\PNP0501\\0;/tmp/a=USB\\VID_0584&PID_0077\\1;/tmp/b=USB\\VID_0403&PID_6001\\2;/tmp/c=USB\\VID_0584&PID_0077\\3");
            SerialPort sp;

            Assert.Equal(2, Firmware.IO.FindDevices(out sp));
            Assert.Equal("/tmp/a", sp.PortName);
            Assert.Equal("/tmp/a", Firmware.IO.FindDevice().PortName);

            // Unset means no ports at all, so the count is 0 and no port is returned.
            Environment.SetEnvironmentVariable("WIN32_SERIALPORT", null);

            Assert.Equal(0, Firmware.IO.FindDevices(out sp));
            Assert.Null(sp);
            Assert.Null(Firmware.IO.FindDevice());
        }
    }
}
