/*
 * Lets the user switch between analyzed and corrected models with two toggles and shows a notice
 * when the choice differs from what is loaded. Two fields carry the state: currentType is the type
 * loaded when Open ran, and modelType is the one currently selected. Open derives both from its
 * two flags and sets the toggles; toggle events then update modelType, the label colours and the
 * notice. Confirm hides the popup, raises OnExit and passes modelType to the callback, while close
 * and cancel only hide and raise OnExit.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Oblevan.UI
{
    /// <summary>
    /// Popup for switching between analyzed and corrected models
    /// </summary>
    public class ModelChangePopup : MonoBehaviour, IPopup
    {
        [SerializeField]
        private Button confirmButton;
        [SerializeField]
        private Button cancelButton;
        [SerializeField]
        private Button closeButton;
        [SerializeField]
        private GameObject unsavedChangesNotification;
        [SerializeField]
        private Toggle analyzedModelsToggle;
        [SerializeField]
        private Toggle correctedModelsToggle;
        /// <summary>
        /// Callback called when confirm button is pressed
        /// </summary>
        public ModelChangePopupCallback callback;
        /// <summary>
        /// Type loaded at Open time, or None when both flags were set, in which case any selection
        /// counts as a change.
        /// </summary>
        private ModelType currentType;
        private ModelType modelType;

        public event Action OnExit;

        public void Awake()
        {
            closeButton.onClick.AddListener(() => { Close(); });
            cancelButton.onClick.AddListener(() => { Close(); });
            confirmButton.onClick.AddListener(() => { Confirm(); });

            analyzedModelsToggle.onValueChanged.AddListener((value) => { OnModelTypeChanged(ModelType.Analyzed, value); });
            correctedModelsToggle.onValueChanged.AddListener((value) => { OnModelTypeChanged(ModelType.Corrected, value); });
        }

        /// <summary>
        /// Display the popup
        /// </summary>
        public void Open(bool[] arguments, string[] labels)
        {
            // Three cases by flag: both true gives currentType None and preselects Corrected, e.g.
            // {true, true}; only arguments[0] selects Analyzed; only arguments[1] selects
            // Corrected. With no flag true none of these branches run and both fields keep their
            // values from the previous Open.
            if (arguments.Length > 1 && arguments[0] && arguments[1])
            {
                currentType = ModelType.None;
                modelType = ModelType.Corrected;

                // Both fields are set before the toggles, so the onValueChanged handlers fired by
                // these isOn assignments already compare against the new currentType; the colour
                // lines that follow then set the final look, here both labels at full alpha.
                correctedModelsToggle.isOn = true;
                analyzedModelsToggle.isOn = false;

                analyzedModelsToggle.GetComponentInChildren<TextMeshProUGUI>().color = new Color32(255, 255, 255, 255);
                correctedModelsToggle.GetComponentInChildren<TextMeshProUGUI>().color = new Color32(255, 255, 255, 255);

                Debug.Log(modelType);
            }
            else if (arguments.Length > 0 && arguments[0])
            {
                currentType = ModelType.Analyzed;
                modelType = ModelType.Analyzed;

                analyzedModelsToggle.isOn = true;
                correctedModelsToggle.isOn = false;

                analyzedModelsToggle.GetComponentInChildren<TextMeshProUGUI>().color = new Color32(255, 255, 255, 255);
                correctedModelsToggle.GetComponentInChildren<TextMeshProUGUI>().color = new Color32(255, 255, 255, 128);
            }
            else if (arguments.Length > 1 && arguments[1])
            {
                currentType = ModelType.Corrected;
                modelType = ModelType.Corrected;

                correctedModelsToggle.isOn = true;
                analyzedModelsToggle.isOn = false;

                analyzedModelsToggle.GetComponentInChildren<TextMeshProUGUI>().color = new Color32(255, 255, 255, 128);
                correctedModelsToggle.GetComponentInChildren<TextMeshProUGUI>().color = new Color32(255, 255, 255, 255);
            }

            // The notice is shown when nothing matches the loaded type; otherwise the preselected
            // type equals currentType and the notice is hidden.
            if (currentType == ModelType.None)
            {
                unsavedChangesNotification.gameObject.SetActive(true);
            }
            else
            {
                unsavedChangesNotification.SetActive(false);
            }

            gameObject.SetActive(true);
        }

        private void OnModelTypeChanged(ModelType modelType, bool toggledOn)
        {
            // Only a toggle turning on is handled; a toggle turning off changes nothing.
            if (toggledOn)
            {
                this.modelType = modelType;

                if (modelType == ModelType.Analyzed)
                {
                    analyzedModelsToggle.GetComponentInChildren<TextMeshProUGUI>().color = new Color32(255, 255, 255, 255);
                    correctedModelsToggle.GetComponentInChildren<TextMeshProUGUI>().color = new Color32(255, 255, 255, 128);
                }
                else if (modelType == ModelType.Corrected)
                {
                    analyzedModelsToggle.GetComponentInChildren<TextMeshProUGUI>().color = new Color32(255, 255, 255, 128);
                    correctedModelsToggle.GetComponentInChildren<TextMeshProUGUI>().color = new Color32(255, 255, 255, 255);
                }
                else
                {
                    Debug.LogWarning("Unimplemented type found");
                }

                // E.g. after Open with {false, true}, currentType is Corrected: picking Analyzed
                // shows the notice, and picking Corrected again hides it.
                if (modelType != currentType)
                {
                    unsavedChangesNotification.gameObject.SetActive(true);
                }
                else
                {
                    unsavedChangesNotification.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Close the popup
        /// </summary>
        public void Close()
        {
            OnExit();
            gameObject.SetActive(false);
        }

        private void Confirm()
        {
            OnExit();
            gameObject.SetActive(false);
            // The callback runs last, after hiding and OnExit.
            callback(modelType);
        }
    }
}
