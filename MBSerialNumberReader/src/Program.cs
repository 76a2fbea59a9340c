/*
 * Prints the motherboard serial number by querying WMI's Win32_BaseBoard class and writing the
 * first result's SerialNumber to the console.
 */
using System;
using System.Linq;
using System.Management;

namespace MBSerialNumberReader
{
    class Program
    {
        static void Main(string[] args)
        {

            ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT * FROM Win32_BaseBoard");
            // First() throws when the query returns no board objects.
            Console.WriteLine(mos.Get().OfType<ManagementObject>().First()["SerialNumber"].ToString());
        }
    }
}
