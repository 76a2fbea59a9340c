/*
 * Asks for one line of text and reports it through the callback. Confirm passes the typed text and
 * close or cancel pass an empty string, in both cases before hiding the popup and raising OnExit.
 * Open reads its flag and three labels, and each edit strips everything but A-Z, a-z and 0-9
 * unless the flag allowed special characters.
 */
using System;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Oblevan.UI
{
    /// <summary>
    /// Popup for entering a line of text
    /// </summary>
    public class TextInputPopup : MonoBehaviour, IPopup
    {
        [SerializeField]
        private Button confirmButton;
        [SerializeField]
        private Button cancelButton;
        [SerializeField]
        private Button closeButton;
        [SerializeField]
        private InputField textInputField;
        [SerializeField]
        private TextMeshProUGUI title;
        [SerializeField]
        private TextMeshProUGUI description;
        /// <summary>
        /// Callback called when the popup is confirmed or closed
        /// </summary>
        public TextInputPopupCallback callback;

        public event Action OnExit;

        private bool allowSpecialCharacters = false;

        public void Awake()
        {
            closeButton.onClick.AddListener(() => { Close(); });
            cancelButton.onClick.AddListener(() => { Close(); });
            confirmButton.onClick.AddListener(() => { Confirm(); });

            textInputField.onValueChanged.AddListener((a) => OnValueChanged());
        }
        /// <summary>
        /// Display the popup
        /// </summary>
        /// <param name="arguments">For this implementation, arguments[0] indicates whether special characters are allowed</param>
        public void Open(bool[] arguments, string[] labels)
        {
            // A null arguments array allows special characters. labels must hold at least three
            // entries, and a null entry gives an empty title or placeholder or hides the
            // description.
            allowSpecialCharacters = arguments != null ? arguments[0] : true;
            title.text = labels[0] != null ? labels[0] : string.Empty;
            if (labels[1] != null)
            {
                description.text = labels[1];
                description.gameObject.SetActive(true);
            }
            else
                description.gameObject.SetActive(false);

            textInputField.placeholder.GetComponent<Text>().text = labels[2] != null ? labels[2] : string.Empty;

            gameObject.SetActive(true);
        }

        private void OnValueChanged()
        {
            if (!allowSpecialCharacters)
            {
                // E.g. "ab-c 1" becomes "abc1"; assigning text raises onValueChanged again, and
                // the nested call finds nothing left to strip.
                textInputField.text = Regex.Replace(textInputField.text, "[^A-Za-z0-9]", "");
            }
        }

        /// <summary>
        /// Close the popup
        /// </summary>
        public void Close()
        {
            // The empty string is what a cancelled popup reports, so a confirmed empty field
            // reaches the callback the same way.
            callback(string.Empty);
            gameObject.SetActive(false);
            OnExit();
        }

        private void Confirm()
        {
            callback(textInputField.text);
            gameObject.SetActive(false);
            OnExit();
        }
    }
}
