// Stand-in for Windows Management Instrumentation (WMI), which only Windows has.
// The instances of Win32_SerialPort come from the environment variable WIN32_SERIALPORT:
// entries separated by ';', each DeviceID=PNPDeviceID, for example /tmp/x/port=USB\VID_0584&PID_0077\1.
// Unset or empty means no serial ports.
using System;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementClass
    {
        private string className;

        public ManagementClass(string className)
        {
            this.className = className;
        }

        public List<ManagementObject> GetInstances()
        {
            List<ManagementObject> list = new List<ManagementObject>();
            string ports = Environment.GetEnvironmentVariable("WIN32_SERIALPORT");

            if ((className != "Win32_SerialPort") || string.IsNullOrEmpty(ports))
            {
                return list;
            }

            foreach (string entry in ports.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int separator = entry.IndexOf('=');
                Dictionary<string, object> properties = new Dictionary<string, object>();
                properties["DeviceID"] = entry.Substring(0, separator);
                properties["PNPDeviceID"] = entry.Substring(separator + 1);
                list.Add(new ManagementObject(properties));
            }
            return list;
        }
    }

    public class ManagementObject
    {
        private Dictionary<string, object> properties;

        public ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object GetPropertyValue(string propertyName)
        {
            return properties[propertyName];
        }
    }
}
