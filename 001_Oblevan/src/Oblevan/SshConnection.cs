using System;

namespace Oblevan
{
    /// <summary>
    /// The connection to the cloud server: login, licence check and password change. Speaking to the
    /// server is the cloud issue's work; until then every request answers as when the server cannot be
    /// reached, with the notification key that the caller shows.
    /// </summary>
    public class SshConnection
    {
        private const string serverConnectionFail = "ServerConnectionFail";

        public SshConnection(string remoteBaseDir, string remoteSolverPath, string persistentDataPath, string dataPath)
        {
        }

        public void TryLogin(Action<bool, string> callback)
        {
            callback(false, serverConnectionFail);
        }

        public void CheckLicense(LicenseCheckCallback callback)
        {
            callback(false, serverConnectionFail, null);
        }

        public void ChangePassword(Action<bool, string> callback, string oldPassword, string newPassword)
        {
            callback(false, serverConnectionFail);
        }
    }
}
