using System;
using UnityEngine;

namespace Oblevan
{
    /// <summary>
    /// The login window of the launcher. The credentials of the last login stay in the statics,
    /// where the connection to the server reads them.
    /// </summary>
    public class LoginController : MonoBehaviour
    {
        public static string username;
        public static string password;
        public static string hashedUsername;

        public event Action<string, string> Login;
        public event Action<string, string> UpdatePassword;
        public event Action<string> ResetPassword;
    }
}
