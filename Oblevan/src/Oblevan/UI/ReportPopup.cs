/*
 * Gathers a report's title, description and contact text through three input fields. Awake binds
 * close and cancel to Close and the send button to Send. Open first empties all three fields and
 * their placeholders, then gives each field its matching label, either as placeholder or as
 * pre-entered text according to the matching flag. Close hides the popup before raising OnExit.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Oblevan.UI
{
    /// <summary>
    /// Popup for writing a report
    /// </summary>
    public class ReportPopup : MonoBehaviour, IPopup
    {
        [SerializeField]
        private Button sendButton;
        [SerializeField]
        private Button cancelButton;
        [SerializeField]
        private Button closeButton;
        [SerializeField]
        private InputField titleInputField;
        [SerializeField]
        private InputField descriptionInputField;
        [SerializeField]
        private InputField contactInputField;
        public ReportPopupCallback callback;

        public event Action OnExit;

        public void Awake()
        {
            closeButton.onClick.AddListener(() => { Close(); });
            cancelButton.onClick.AddListener(() => { Close(); });
            sendButton.onClick.AddListener(() => { Send(); });
        }

        /// <summary>
        /// Fill the input fields of the popup
        /// </summary>
        public void Open(bool[] arguments, string[] labels)
        {
            // Clearing first keeps values or placeholders from an earlier Open out of fields the
            // new labels do not reach.
            Clear();

            // Missing flags default to true, so a label becomes the placeholder unless its flag is
            // false; e.g. arguments {true, false} with labels {"A", "B"} makes A the title
            // placeholder and B the description text, leaving contact empty.
            bool tplActive = arguments.Length > 0 ? arguments[0] : true;
            bool dplActive = arguments.Length > 1 ? arguments[1] : true;
            bool cplActive = arguments.Length > 2 ? arguments[2] : true;

            // Fewer than three labels leave the remaining fields empty after Clear.
            if (labels.Length > 0)
            {
                if (tplActive)
                {   
                    titleInputField.placeholder.GetComponent<Text>().text = labels[0];
                }
                else
                {
                    titleInputField.text = labels[0];
                }
            }

            if (labels.Length > 1)
            {
                if (dplActive)
                {
                    descriptionInputField.placeholder.GetComponent<Text>().text = labels[1];
                }
                else
                {
                    descriptionInputField.text = labels[1];
                }
            }

            if (labels.Length > 2)
            {
                if (cplActive)
                {
                    contactInputField.placeholder.GetComponent<Text>().text = labels[2];
                }
                else
                {
                    contactInputField.text = labels[2];
                }
            }
        }

        /// <summary>
        /// Resets both the typed text and the placeholder of every field.
        /// </summary>
        private void Clear()
        {
            titleInputField.text = string.Empty;
            titleInputField.placeholder.GetComponent<Text>().text = string.Empty;

            descriptionInputField.text = string.Empty;
            descriptionInputField.placeholder.GetComponent<Text>().text = string.Empty;

            contactInputField.text = string.Empty;
            contactInputField.placeholder.GetComponent<Text>().text = string.Empty;
        }

        /// <summary>
        /// Close the popup
        /// </summary>
        public void Close()
        {
            gameObject.SetActive(false);
            OnExit();
        }

        public void Send()
        {
            OnExit();
        }
    }
}
