/*
 * Sets up product metadata at startup and wraps a native remeasurement routine. ProductManager, a
 * Unity component, copies its ProductInformation asset into static fields in Awake so other code
 * can read them without a reference. It also formats the build suffix, derives a machine-bound
 * customer ID and logs the result. The customer ID is an MD5 hash of a motherboard serial number,
 * read from a helper executable, joined with the Windows ProductId from the registry.
 * Remeasurement calls a native Remeasure function on a dmesh path and, on success, reads
 * measurements from a fixed file in the working directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using Microsoft.Win32;
using Debug = UnityEngine.Debug;

namespace Oblevan
{
    public class ProductManager : MonoBehaviour
    {
        public ProductInformation productInformation;

        public static ProductName productName;
        public static ProductName[] availableLicenses;
        public static string versionNumber;
        public static string buildNumber;
        public static string solverSuffix;
        public static string customerID;
        public static bool isInternalBuild;
        public static bool isCloudBuild;
        public static bool isDemoBuild;
        public static bool useLimitedFeatures;
        public static bool isReleaseCandidate;

        /// <summary>
        /// The statics filled here keep their default values until this runs, and each further
        /// instance that wakes overwrites them.
        /// </summary>
        private void Awake()
        {
            versionNumber = productInformation.version;
            buildNumber = productInformation.build;
            productName = productInformation.name;
            solverSuffix = productInformation.solverSuffix;
            isInternalBuild = productInformation.internalBuild;
            isCloudBuild = productInformation.cloudBuild;
            isDemoBuild = productInformation.demoBuild;
            isReleaseCandidate = productInformation.releaseCandidate;
            useLimitedFeatures = productInformation.limitedFeatures;
            customerID = ComputeCustomerID();

            // A numeric build gets a dash and anything else gets a space, so version "2.1" with
            // build "123" logs as "2.1-123", and with build "beta" as "2.1 beta".
            if (!string.IsNullOrWhiteSpace(buildNumber))
                buildNumber = char.IsDigit(buildNumber[0]) ? $"{buildNumber.Insert(0, "-")}" : $"{buildNumber.Insert(0, " ")}";

            Debug.Log($"Product: {productName.ToString()}");
            if (isDemoBuild)
            {
                Debug.Log($"Demo build of version: {versionNumber}{buildNumber}");
            }
            else
            {
                Debug.Log($"Version: {versionNumber}{buildNumber}");
            }
            Debug.Log($"UCE Version: {productInformation.commonVersionNumber}");
            Debug.Log($"Customer ID: {customerID}");
        }

        private string ComputeCustomerID()
        {
            ProcessStartInfo mbSerialNumberReaderProcess = new ProcessStartInfo
            {
                FileName = Application.dataPath + "/Plugins/MBSerialNumberReader/MBSerialNumberReader.exe",
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            Process process = new Process
            {
                StartInfo = mbSerialNumberReaderProcess,
                EnableRaisingEvents = true
            };
            process.Start();
            string mbSerialNumber = string.Empty;
            // Only the first line of output is kept. If the tool prints nothing, the serial stays
            // empty and only a warning is logged, so the hash then rests on the product ID alone.
            while (!process.StandardOutput.EndOfStream)
            {
                mbSerialNumber = process.StandardOutput.ReadLine();
                break;
            }
            if (string.IsNullOrEmpty(mbSerialNumber))
            {
                Debug.LogWarning("Motherboard serial number not found!");
            }
            RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            key = key.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion");
            string productId = key.GetValue("ProductId").ToString();
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] mbSerialNumberBytes = System.Text.Encoding.UTF8.GetBytes(mbSerialNumber);
                byte[] productIdBytes = System.Text.Encoding.UTF8.GetBytes(productId);
                // The serial bytes come first and the product ID bytes follow, so swapping them
                // would change every customer ID.
                byte[] hash = md5.ComputeHash(mbSerialNumberBytes.Concat(productIdBytes).ToArray());
                StringBuilder sb = new StringBuilder();
                // Each of the 16 hash bytes becomes two lowercase hex digits, giving a
                // 32-character ID.
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Exposes the asset flag directly, since it is not copied into a static.
        /// </summary>
        public bool IsVersionIncludedInHash()
        {
            return productInformation.versionIncludedInHash;
        }
    }

    public static class Remeasurement
    {
        [DllImport("Remeasurement", EntryPoint = "Remeasure", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern int Remeasure([MarshalAs(UnmanagedType.LPWStr)] string dmeshFilePath);

        public static Dictionary<string, float> Run(string dmeshPath)
        {
            // A return of zero from the native call counts as success. Any other value yields
            // null, which callers must handle.
            if (Remeasure(dmeshPath) == 0)
                return DMesh.Reader.ReadMeasurements(Path.Combine(PathUtility.GetLocalWorkingDirectory(), "measurements.dmesh"));
            return null;
        }
    }
}
