// Stand-in for WMI's System.Management (Mono's throws NotImplementedException, and this machine has no
// WMI service): answers "SELECT * FROM Win32_BaseBoard" with this machine's one board, whose SerialNumber
// is the board serial of the kernel's DMI data where the machine has it, else the systemd machine id.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        /// <summary>
        /// Only the word after FROM is read, so any WHERE clause or property list is ignored;
        /// Win32_BaseBoard gives one object holding only SerialNumber, and any other class gives an
        /// empty collection, whereas WMI runs the whole query.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            string[] words = queryString.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int from = Array.FindIndex(words, w => w.Equals("FROM", StringComparison.OrdinalIgnoreCase));
            string className = from >= 0 && from + 1 < words.Length ? words[from + 1] : string.Empty;
            var objects = new List<ManagementObject>();
            if (className.Equals("Win32_BaseBoard", StringComparison.OrdinalIgnoreCase))
                objects.Add(new ManagementObject(new Dictionary<string, object> { ["SerialNumber"] = BoardSerial() }));
            return new ManagementObjectCollection(objects);
        }

        static string BoardSerial()
        {
            foreach (string path in new[] { "/sys/class/dmi/id/board_serial", "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                try
                {
                    string value = File.ReadAllText(path).Trim();
                    if (value.Length > 0)
                        return value;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return null;
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> objects;
        internal ManagementObjectCollection(List<ManagementObject> objects) { this.objects = objects; }
        public int Count => objects.Count;
        public IEnumerator GetEnumerator() => objects.GetEnumerator();
        public void Dispose() { }
    }

    public class ManagementObject
    {
        readonly Dictionary<string, object> properties;
        internal ManagementObject(Dictionary<string, object> properties) { this.properties = properties; }
        public object this[string propertyName] => properties[propertyName];
    }
}
