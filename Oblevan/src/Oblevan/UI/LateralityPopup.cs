/*
 * Lets the user pick a left or right side with two grouped toggles and hands the choice to a
 * callback. Awake wires the three buttons and both toggles once. Open seeds the toggles from its
 * flags, sets the laterality field, brightens or dims the toggle labels and fills title and
 * description before showing the popup. Toggle events keep the field and the label colours in step
 * with the selection; Confirm hides the popup, raises OnExit and then passes the field to the
 * callback, while close and cancel only hide and raise OnExit.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Oblevan.UI
{
    /// <summary>
    /// Popup for choosing the laterality (left or right)
    /// </summary>
    public class LateralityPopup : MonoBehaviour, IPopup
    {
        [SerializeField]
        private Button confirmButton;
        [SerializeField]
        private Button cancelButton;
        [SerializeField]
        private Button closeButton;
        /// <summary>
        /// Shown while no side is selected and hidden as soon as one is; Open and
        /// OnLateralityChanged are the only places that switch it.
        /// </summary>
        [SerializeField]
        private GameObject disableConfirmButton;
        [SerializeField]
        private TextMeshProUGUI title;
        [SerializeField]
        private TextMeshProUGUI description;
        [SerializeField]
        private Toggle leftToggle;
        [SerializeField]
        private Toggle rightToggle;
        /// <summary>
        /// Callback called when confirm button is pressed
        /// </summary>
        public LateralityPopupCallback callback;
        // Laterality flag
        private LeftOrRight laterality;

        public event Action OnExit;

        public void Awake()
        {
            closeButton.onClick.AddListener(() => { Close(); });
            cancelButton.onClick.AddListener(() => { Close(); });
            confirmButton.onClick.AddListener(() => { Confirm(); });

            // The bool the event passes is ignored and isOn is read again instead; both hold the
            // new state when the listener runs.
            leftToggle.onValueChanged.AddListener((call) => { OnLateralityChanged(LeftOrRight.Left, leftToggle.isOn); });
            rightToggle.onValueChanged.AddListener((call) => { OnLateralityChanged(LeftOrRight.Right, rightToggle.isOn); });
        }
        /// <summary>
        /// Display the popup
        /// </summary>
        public void Open(bool[] arguments, string[] labels)
        {
            // A missing flag leaves its toggle as the previous Open left it, so an empty array
            // keeps the earlier selection; setting isOn to a new value also raises onValueChanged,
            // so OnLateralityChanged runs here as well.
            if (arguments.Length != 0)
                leftToggle.isOn = arguments[0];
            if (arguments.Length > 1)
                rightToggle.isOn = arguments[1];

            if (leftToggle.isOn)
            {
                disableConfirmButton.SetActive(false);
                laterality = LeftOrRight.Left;

                // Full alpha marks the selected side's label and alpha 128 dims the other.
                leftToggle.GetComponentInChildren<TextMeshProUGUI>().color = new Color32(255, 255, 255, 255);
                rightToggle.GetComponentInChildren<TextMeshProUGUI>().color = new Color32(255, 255, 255, 128);
            }
            else if (rightToggle.isOn)
            {
                disableConfirmButton.SetActive(false);
                laterality = LeftOrRight.Right;

                rightToggle.GetComponentInChildren<TextMeshProUGUI>().color = new Color32(255, 255, 255, 255);
                leftToggle.GetComponentInChildren<TextMeshProUGUI>().color = new Color32(255, 255, 255, 128);
            }
            else
            {
                // With no side chosen the group must accept having no toggle on;
                // OnLateralityChanged locks this again once a side is picked.
                leftToggle.group.allowSwitchOff = true;
                disableConfirmButton.SetActive(true);
                laterality = LeftOrRight.None;

                leftToggle.GetComponentInChildren<TextMeshProUGUI>().color = new Color32(255, 255, 255, 128);
                rightToggle.GetComponentInChildren<TextMeshProUGUI>().color = new Color32(255, 255, 255, 128);
            }

            // Without a second label the description is hidden; a later open that passes one shows
            // it again.
            title.text = labels.Length > 0 ? labels[0] : string.Empty;
            if (labels.Length > 1)
            {
                description.text = labels[1];
                description.gameObject.SetActive(true);
            }
            else
                description.gameObject.SetActive(false);

            gameObject.SetActive(true);
        }

        /// <summary>
        /// Runs for both toggles on every change, but only a toggle switching on is acted upon, so
        /// the field ends up holding the last side picked.
        /// </summary>
        private void OnLateralityChanged(LeftOrRight laterality, bool toggledOn)
        {
            if (toggledOn)
            {
                this.laterality = laterality;

                if (laterality == LeftOrRight.Left)
                {
                    leftToggle.GetComponentInChildren<TextMeshProUGUI>().color = new Color32(255, 255, 255, 255);
                    rightToggle.GetComponentInChildren<TextMeshProUGUI>().color = new Color32(255, 255, 255, 128);
                }
                else
                {
                    rightToggle.GetComponentInChildren<TextMeshProUGUI>().color = new Color32(255, 255, 255, 255);
                    leftToggle.GetComponentInChildren<TextMeshProUGUI>().color = new Color32(255, 255, 255, 128);
                }

                // After the first pick the group keeps one toggle on, so the user can swap sides
                // but cannot return to None.
                leftToggle.group.allowSwitchOff = false;
                disableConfirmButton.SetActive(false);
            }
        }

        /// <summary>
        /// Close the popup
        /// </summary>
        public void Close()
        {
            // OnExit is raised before hiding and no callback runs, so a cancelled popup reports
            // nothing to the caller.
            OnExit();
            gameObject.SetActive(false);
        }

        private void Confirm()
        {
            OnExit();
            gameObject.SetActive(false);
            // The callback comes last, after the popup is hidden and the OnExit handlers have run.
            callback(laterality);
        }
    }
}
