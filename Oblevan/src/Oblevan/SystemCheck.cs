/*
 * Checks the machine's link to the solver cloud. TestCloudConnectivity logs the graphics device
 * and customer ID, then tries a plain TCP connect to the fixed cloud host and port. GetRemoteIP
 * resolves that host through DNS. Both report failure through their return value, false or null,
 * after logging the exception instead of throwing.
 */
using UnityEngine;
using Renci.SshNet;
using System;
using System.Net.Sockets;
using System.Net;

namespace Oblevan
{
    public class SystemCheck : MonoBehaviour
    {

        // Start is called before the first frame update
        void Start()
        {

        }

        // Update is called once per frame
        void Update()
        {

        }

        ///<summary>Tests if we can connect to the oblevan cloud. Returns false if no connection can be established</summary>
        public bool TestCloudConnectivity()
        {
            Debug.Log("Running system check...");

            Debug.Log("GPU TYPE: " + SystemInfo.graphicsDeviceType);
            Debug.Log("GPU NAME: " + SystemInfo.graphicsDeviceName);
            Debug.Log("HWID: " + ProductManager.customerID);

            try
            {
                // The socket is blocking, so Connect holds the calling thread until the connection
                // succeeds or fails. No data is sent, and the socket is closed right after
                // connecting.
                Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                sock.Blocking = true;
                string hostname = "solver-cloud.example";
                int port = 3693;
                sock.Connect(hostname, port);
                sock.Close();
                sock.Dispose();

                Debug.Log("Connection to Oblevan cloud established");
            }
            catch (Exception e)
            {
                // Any failure here, including name resolution, refusal or timeout, yields false.
                Debug.Log("Connection to Oblevan cloud could not be established: " + e.ToString());
                return false;
            }
            return true;
        }

        public string GetRemoteIP()
        {
            try
            {
                IPHostEntry hostEntry = Dns.GetHostEntry("solver-cloud.example");
                if (hostEntry.AddressList == null || hostEntry.AddressList.Length == 0)
                {
                    Debug.Log("DNS lookup for host solver-cloud.example unsuccessful");
                    return null;
                }
                else
                {
                    // Only the first resolved address is returned, in text form, and it may be
                    // IPv4 or IPv6.
                    return hostEntry.AddressList[0].ToString();
                }
            }
            catch(Exception e)
            {
                Debug.Log($"DNS lookup for host solver-cloud.example unsuccessful: {e}");
                return null;
            }
        }

        /// <summary>
        /// Logs each valid product license and ignores the other arguments.
        /// </summary>
        private void OnLicenseCheckReady(bool success, string message, ProductName[] validLicenses, bool isUpdateAvailable, string updateUrl, bool forcePasswordChange)
        {
            foreach (ProductName license in validLicenses)
            {
                Debug.Log("VALID LICENSE FOUND FOR: " + license.ToString());
            }
        }
    }
}
