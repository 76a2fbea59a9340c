/*
 * Wraps a Toggle so that each change, whether from the user or from SetValue, raises
 * OnToggleValueChanged and swaps the label between onLabel and offLabel.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;

namespace Oblevan.UI
{
    public class LabeledToggle : MonoBehaviour
    {
        [SerializeField] private Toggle toggle;
        [SerializeField] private TextMeshProUGUI label;
        [TextArea, SerializeField] string onLabel;
        [TextArea, SerializeField] string offLabel;

        public event Action<bool> OnToggleValueChanged;

        private void Awake()
        {
            toggle.onValueChanged.AddListener((bool value) => Toggled(value));
        }

        private void Toggled(bool value)
        {
            OnToggleValueChanged?.Invoke(value);
            label.text = value ? onLabel : offLabel;
        }

        public void SetValue(bool value)
        {
            // Setting isOn raises onValueChanged when the value actually changes, so Toggled can
            // run twice here. The direct call still updates the label when the value was already
            // equal.
            toggle.isOn = value;
            Toggled(value);
        }

        public void SetVisible(bool value)
        {
            gameObject.SetActive(value);
        }
    }
}
