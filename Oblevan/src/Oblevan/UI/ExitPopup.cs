/*
 * Shows a confirmation popup with a title, an optional description and two buttons whose actions
 * are rebuilt on every Open from a pair of flags, so each button either confirms or closes. Both
 * ways out hide the popup, raise OnExit and then pass true (Confirm) or false (Close) to callback.
 * Initialize has to run before Open, because Open uses the icon images it looks up. Awake wires
 * the close button once.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Oblevan.UI
{
    public class ExitPopup : MonoBehaviour, IPopup
    {
        [SerializeField] private Button confirmButton;
        [SerializeField] private Button cancelButton;
        [SerializeField] private Button closeButton;
        [SerializeField] private TextMeshProUGUI title;
        [SerializeField] private TextMeshProUGUI description;

        public ExitPopupCallback callback;
        private Image confirmButtonIcon;
        private Image cancelButtonIcon;

        public event Action OnExit;


        public void Awake()
        {
            closeButton.onClick.AddListener(Close);
        }

        public void Initialize()
        {
            confirmButtonIcon = confirmButton.transform.Find("Icon").gameObject.GetComponent<Image>();
            cancelButtonIcon = cancelButton.transform.Find("Icon").gameObject.GetComponent<Image>();
        }

        public void Open(bool[] arguments, string[] labels)
        {
            // Open can run many times, so old listeners are removed first; without this each call
            // would add another handler and one click would fire Confirm or Close several times.
            confirmButton.onClick.RemoveAllListeners();
            cancelButton.onClick.RemoveAllListeners();

            // Each flag both shows the button's icon and picks its action, true meaning confirm.
            // For example {true, false} shows the confirm icon and makes that button pass true,
            // and hides the cancel icon and makes that button pass false.
            confirmButtonIcon.gameObject.SetActive(arguments[0]);
            cancelButtonIcon.gameObject.SetActive(arguments[1]);

            if (arguments[0])
            {
                confirmButton.onClick.AddListener(Confirm);
            }
            else
            {
                confirmButton.onClick.AddListener(Close);
            }

            if (arguments[1])
            {
                cancelButton.onClick.AddListener(Confirm);
            }
            else
            {
                cancelButton.onClick.AddListener(Close);
            }

            // labels are read by position as title, description, confirm text and cancel text.
            // Missing entries give an empty title, a hidden description, "EXIT" and "CANCEL"; for
            // example, a single label sets only the title.
            title.text = labels.Length > 0 ? labels[0] : string.Empty;
            if (labels.Length > 1)
            {
                description.text = labels[1];
                description.gameObject.SetActive(true);
            }
            else
            {
                // The description is hidden here and shown again by a later Open with a
                // description.
                description.gameObject.SetActive(false);
            }

            confirmButton.GetComponentInChildren<TextMeshProUGUI>().text = labels.Length > 2 ? labels[2] : "EXIT";
            cancelButton.GetComponentInChildren<TextMeshProUGUI>().text = labels.Length > 3 ? labels[3] : "CANCEL";

            gameObject.SetActive(true);
        }

        public void Close()
        {
            gameObject.SetActive(false);

            OnExit.Invoke();
            callback.Invoke(false);
        }
        private void Confirm()
        {
            gameObject.SetActive(false);

            OnExit.Invoke();
            callback.Invoke(true);
        }
    }
}
