/*
 * Shows a slider's value as text with a unit suffix and offers an input field for typing a value.
 * Slider changes are clamped, rounded to the configured decimals, written back to the slider and
 * shown. Typed numbers are rounded, shown and pushed into the slider, which runs the slider path
 * again. Update closes the field on Enter or a mouse click.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Oblevan.UI
{
    [RequireComponent(typeof(TextMeshProUGUI))]
    public class TextFromSliderValue : MonoBehaviour
    {
        [SerializeField]
        private Slider slider;
        [SerializeField]
        private TMP_InputField inputField;
        [SerializeField]
        private int decimals;
        [SerializeField]
        private Unit unit;

        private TextMeshProUGUI textFromSlider;
        private string textFormat;

        /// <summary>
        /// Enter or a click closes the field, except a click in the frame in which the field was opened.
        /// </summary>
        private readonly KeyCode[] hideKeys = new KeyCode[]
        {
            KeyCode.Return,
            KeyCode.KeypadEnter,
            KeyCode.Mouse0,
            KeyCode.Mouse1
        };

        private int shownFrame = -1;

        private float currentValue = float.NaN;

        private void Awake()
        {
            // E.g. decimals 2 gives "{0:0.##}" plus the upper-cased unit shorthand, so 3.456 shows
            // as 3.46 and 3.5 as 3.5, each with the suffix; decimals 0 gives "{0:0}".
            textFormat = "{0:0";

            if (decimals > 0)
                textFormat += "." + new string('#', decimals);

            textFormat += "}" + UnitHelper.GetShorthand(unit).ToUpper();

            textFromSlider = GetComponent<TextMeshProUGUI>();
            UpdateText((float)Math.Round(slider.value, decimals));

            slider.onValueChanged.AddListener((float value) => FormatSliderValue(value));
            inputField.onValueChanged.AddListener((value) => FormatInputFieldValue(value));
        }
        private void Update()
        {
            // clears the inputfield and deactivates it if enter or a mouse button is pressed
            if (hideKeys.Any(value => Input.GetKeyDown(value) && !(value >= KeyCode.Mouse0 && Time.frameCount == shownFrame)))
            {
                inputField.DeactivateInputField();
                inputField.gameObject.SetActive(false);
                inputField.text = "";
            }
        }

        private void FormatSliderValue(float value)
        {
            value = UnityEngine.Mathf.Clamp(value, slider.minValue, slider.maxValue);

            // Writing slider.value below raises onValueChanged again; the nested call receives the
            // rounded value, matches currentValue and stops. currentValue starts as NaN, which
            // equals nothing, so the first change always passes.
            if (value == currentValue)
            {
                return;
            }

            float formattedValue = (float)Math.Round(value, decimals);
            currentValue = formattedValue;
            slider.value = formattedValue;
            UpdateText(formattedValue);
        }

        private void FormatInputFieldValue(string text)
        {
            if (float.TryParse(text, out float floatValue))
            {
                float roundValue = (float)Math.Round(floatValue, decimals);

                inputField.text = text;
                UpdateText(roundValue);
                // The slider clamps the value and its listener rewrites the text, so typing 500 on
                // a slider with a maximum of 100 ends with 100 shown.
                UpdateSlider(roundValue);
            }
        }

        private void UpdateText(float value)
        {
            // Whole-number sliders skip the format and the unit and truncate, e.g. 3.9 shows as 3.
            string text = slider.wholeNumbers
                ? ((int)value).ToString()
                : string.Format(textFormat, value);

            textFromSlider.text = text;
        }

        private void UpdateSlider(float value)
        {
            slider.value = value;
        }

        public void ShowInputField()
        {
            inputField.gameObject.SetActive(true);
            shownFrame = Time.frameCount;
            inputField.text = slider.value.ToString();
        }
        public void HideInputField()
        {
            // dirty fix so that HideInputField doesn't kill input when inputfield is actually used
            if (!inputField.isFocused)
                inputField.gameObject.SetActive(false);
        }
        public void ActivateInputField()
        {
            inputField.Select();
            inputField.ActivateInputField();
        }
    }
}
