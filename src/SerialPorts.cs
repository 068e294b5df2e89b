// SerialPorts.cs.  Which COM ports this machine has, and what each is.
//
// A serial port is either a real one, or one that only behaves as one -
// Bluetooth, or USB.  The COM names come from HARDWARE\DEVICEMAP\SERIALCOMM,
// the device interface paths from the COM Name Arbiter entries of the registry.

using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZendeRio
{
    /// <summary>What kind of serial port it is</summary>
    public enum PortClass
    {
        /// <summary>An ordinary RS-232 UART port (onboard, add-in PCIe, ...)</summary>
        Real,
        /// <summary>A standard Windows Bluetooth serial port (bthport/bthmodem)</summary>
        Bluetooth,
        /// <summary>A USB serial adapter (FTDI, CH340, CP210x, PL2303, USB CDC)</summary>
        UsbSerial,
        /// <summary>Anything else</summary>
        Other,
    }

    /// <summary>One serial port Windows knows</summary>
    public sealed class PortInfo
    {
        /// <summary>COM name</summary>
        public readonly string Name;
        /// <summary>The device the port is talked through (\Device\SerialN, \device\VCP0 ...)</summary>
        public readonly string Device;
        /// <summary>
        /// The device path the COM Name Arbiter gives for the port, else ""
        /// (\\?\usb#vid_0403&pid_cc48...#...#{86e0d1e0-8089-11d0-9ce4-08003e301f73})
        /// </summary>
        public readonly string Path;
        /// <summary>What kind of port it is</summary>
        public readonly PortClass Class;

        /// <summary>A port, classified by its device name and path</summary>
        public PortInfo(string name, string device, string path)
        {
            // Null parts become "", so Classify and callers never see null.
            Name = name ?? ""; Device = device ?? ""; Path = path ?? "";
            Class = SerialPorts.Classify(Device, Path);
        }
    }

    /// <summary>The serial ports of this machine, and what kind each is</summary>
    public static class SerialPorts
    {
        const string SerialComm = @"HARDWARE\DEVICEMAP\SERIALCOMM";
        const string Arbiter = @"SYSTEM\CurrentControlSet\Control\COM Name Arbiter\Devices";

        /// <summary>
        /// How the list is worked out - for a test, which must not need any real
        /// port to be present.  Null means the registry.
        /// </summary>
        public static Func<PortInfo[]> Lister;

        /// <summary>Every serial port Windows knows, by COM number</summary>
        public static PortInfo[] List()
        {
            PortInfo[] r = null;
            try
            {
                Func<PortInfo[]> f = Lister;
                r = f != null ? f() : FromRegistry();
            }
            catch (Exception) { }
            // A lister that fails or returns null gives an empty list, never null.
            if (r == null) return new PortInfo[0];
            // Sorting a copy leaves the array the lister returned in its own order.
            r = (PortInfo[])r.Clone();
            Array.Sort(r, (a, b) =>
            {
                int x = Number(a.Name), y = Number(b.Name);
                // Ports sort by number, so COM2 comes before COM10. Equal numbers, including every
                // unnumbered name at int.MaxValue, fall back to the name.
                return x == y ? string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase) : x.CompareTo(y);
            });
            return r;
        }

        static readonly string[] UsbDevices =
        {
            @"\device\vcp", @"\device\usbser", @"\device\silabser",
            @"\device\slabser", @"\device\prolificserial"
        };

        /// <summary>What kind of port a device name says it is</summary>
        public static PortClass Classify(string device, string path)
        {
            string d = (device ?? "").ToLowerInvariant();
            string p = (path ?? "").ToLowerInvariant();
            // Bluetooth is tested first, so a Bluetooth port is never classed by the USB rules
            // below.
            if (d.Contains("bthmodem") || d.Contains("bluetooth") || d.Contains("btport")
                || p.Contains("bthenum") || p.Contains("bthmodem") || p.Contains("bluetooth"))
                return PortClass.Bluetooth;
            // This must come before the USB prefix test, since a path with this vendor and product
            // would otherwise be classed UsbSerial.
            if (IsObdAdapter(p)) return PortClass.Other;     // the VID AND product in the same path
            if (p.StartsWith(@"\\?\usb#") || p.StartsWith(@"\\?\ftdibus#"))
                return PortClass.UsbSerial;
            // When the arbiter gave a path, the path alone decides. The device-name prefixes are
            // used only when there is none.
            if (p.Length > 0) return PortClass.Real;
            foreach (string u in UsbDevices) if (d.StartsWith(u)) return PortClass.UsbSerial;
            if (d.StartsWith(@"\device\serial")) return PortClass.Real;
            return PortClass.Other;
        }

        static PortInfo[] FromRegistry()
        {
            // The COM Name Arbiter entries first: the device path of each port,
            // by COM name.
            Dictionary<string, string> aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Arbiter))
                    if (key != null)
                        foreach (string value in key.GetValueNames())
                        {
                            string dev = key.GetValue(value) as string;
                            if (dev != null) aliases[value.Trim()] = dev;
                        }
            }
            catch (Exception) { }

            List<PortInfo> r = new List<PortInfo>();
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(SerialComm))
            {
                if (key == null) return new PortInfo[0];
                foreach (string value in key.GetValueNames())
                {
                    string device = key.GetValue(value) as string;
                    if (device == null) continue;
                    // A SerialComm value carries a trailing NUL or space on some ports - a COM
                    // name never has one, and the menu and the SerialPort class both want none.
                    device = device.Trim('\0', ' ');
                    if (device.Length == 0) continue;
                    string alias;
                    // A port without an arbiter entry gets null here, which PortInfo stores as "".
                    aliases.TryGetValue(device, out alias);
                    // In SERIALCOMM the value name is the device and the data is the COM name,
                    // hence the order of the arguments.
                    r.Add(new PortInfo(device, value, alias));
                }
            }
            return r.ToArray();
        }

        /// <summary>
        /// Whether the device path is that of the gateway adapter: vendor id 0403
        /// with a product id beginning cc4, in the lower case Windows writes a
        /// device path in.
        /// </summary>
        public static bool IsObdAdapter(string path)
        {
            string p = (path ?? "").ToLowerInvariant();
            // Only a substring is matched, so "pid_cc4" accepts any product id that begins with
            // it, such as cc48.
            return p.Contains("vid_0403") && p.Contains("pid_cc4");
        }

        /// <summary>Number of a COM port (int.MaxValue for a name that is not numbered)</summary>
        public static int Number(string port)
        {
            int n;
            // NumberStyles.None allows digits only, so "COM 3", "COM+3", "COM" and a number too
            // large for int all give int.MaxValue. "COM10" gives 10.
            return port != null && port.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(port.Substring(3), NumberStyles.None,
                    CultureInfo.InvariantCulture, out n) ? n : int.MaxValue;
        }
    }
}
