/*
 * Reads a number from an input field and hands it to callback on confirm, while closing passes
 * nothing. Open resets the field to defaultHUValue only when arguments[0] is true; otherwise the
 * last text entered stays.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Oblevan.UI
{
    public class HUPopup : MonoBehaviour, IPopup
    {
        [SerializeField] private Button confirmButton;
        [SerializeField] private Button closeButton;
        [SerializeField] private InputField huInputField;

        public HUPopupCallback callback;

        [SerializeField] private short defaultHUValue;

        public event Action OnExit;

        public void Awake()
        {
            closeButton.onClick.AddListener(Close);
            confirmButton.onClick.AddListener(Confirm);
        }

        public void Open(bool[] arguments, string[] texts)
        {
            if (arguments[0])
            {
                huInputField.text = defaultHUValue.ToString();
            }

            gameObject.SetActive(true);
        }

        public void Close()
        {
            gameObject.SetActive(false);
            OnExit.Invoke();
        }

        private void Confirm()
        {
            // short.Parse throws on text that is not a whole number from -32768 to 32767, such as
            // "40000" or "", and the popup then stays open without raising OnExit.
            callback.Invoke(short.Parse(huInputField.text));
            gameObject.SetActive(false);
            OnExit.Invoke();
        }
    }
}
