using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Oblevan
{
    /// <summary>
    /// The login window of the launcher. The credentials of the last login stay in the statics,
    /// where the connection to the server reads them. The window only raises its events; the
    /// AppController and ProductController act on them.
    /// </summary>
    public class LoginController : MonoBehaviour
    {
        public static string username;
        public static string password;
        public static string hashedUsername;

        public event Action<string, string> Login;
        public event Action<string, string> UpdatePassword;
        public event Action<string> ResetPassword;

        [SerializeField] private TMP_InputField emailInput;
        [SerializeField] private TMP_InputField passwordInput;
        [SerializeField] private Button loginButton;
        [SerializeField] private Button resetPasswordButton;
        [SerializeField] private TextMeshProUGUI messageText;

        [Header("Password Update")]
        [SerializeField] private GameObject passwordUpdatePanel;
        [SerializeField] private TMP_InputField newPasswordInput;
        [SerializeField] private Button updatePasswordButton;

        private void Awake()
        {
            loginButton.onClick.AddListener(() => Login?.Invoke(emailInput.text, passwordInput.text));
            // The reset request names the address typed into the e-mail field.
            resetPasswordButton.onClick.AddListener(() => ResetPassword?.Invoke(emailInput.text));
            // The old password is the one of the login that asked for the update.
            updatePasswordButton.onClick.AddListener(() => UpdatePassword?.Invoke(password, newPasswordInput.text));
            passwordUpdatePanel.SetActive(false);
        }

        public void Open()
        {
            messageText.text = string.Empty;
            gameObject.SetActive(true);
        }

        public void Close()
        {
            gameObject.SetActive(false);
        }

        /// <summary>
        /// The server accepted the login but asks for a new password before the licence check.
        /// </summary>
        public void ForcePasswordUpdate()
        {
            messageText.text = "Please choose a new password";
            passwordUpdatePanel.SetActive(true);
        }

        public void IncorrectEmailOrPassword()
        {
            passwordInput.text = string.Empty;
            messageText.text = "Incorrect e-mail or password";
        }
    }
}
