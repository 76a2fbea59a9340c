/*
 * Shows one end of a RangeSlider, chosen by minOrMax, in a TextMeshPro label and lets the user
 * type a new value into a companion input field. Awake links the label to slider changes and the
 * slider to input edits. ShowInputField opens the field filled with the label's text, and Update
 * closes and clears it on Enter or a mouse button press.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI.Extensions;
using TMPro;
using System.Globalization;

[RequireComponent(typeof(TextMeshProUGUI))]
public class TextFromRangeSliderValue : MonoBehaviour
{
    [SerializeField]
    RangeSlider slider;

    TextMeshProUGUI textFromSlider;
    
    [SerializeField]
    TMP_InputField inputField;

    [SerializeField]
    MinOrMax minOrMax;

    private enum MinOrMax { Min, Max }

    void Awake()
    {
        textFromSlider = GetComponent<TextMeshProUGUI>();

        if (minOrMax == MinOrMax.Min)
        {
            slider.OnValueChanged.AddListener(delegate (float min, float max)
            {
                UpdateText(min);
            });
            // The label is filled now because the listener only fires on later changes.
            UpdateText(slider.LowValue);
        }
        else
        {
            slider.OnValueChanged.AddListener(delegate (float min, float max)
            {
                UpdateText(max);
            });
            UpdateText(slider.HighValue);
        }

        // This fires on every edit, so the slider follows typing. Partial text such as "-" does
        // not parse and leaves the slider unchanged.
        inputField.onValueChanged.AddListener(delegate (string value)
        {
            UpdateSlider();
        });
    }

    /// <summary>
    /// Enter or a mouse click closes the field, except a click in the frame in which the field was
    /// opened.
    /// </summary>
    readonly KeyCode[] hideKeys = { KeyCode.Return, KeyCode.KeypadEnter, KeyCode.Mouse0, KeyCode.Mouse1 };

    int shownFrame = -1;

    void Update()
    {
        // The key >= KeyCode.Mouse0 test picks out the mouse entries, because Return and
        // KeypadEnter come before Mouse0 in the KeyCode enum.
        if (hideKeys.Any(key => Input.GetKeyDown(key) && !(key >= KeyCode.Mouse0 && Time.frameCount == shownFrame)))
        {
            inputField.DeactivateInputField();
            inputField.gameObject.SetActive(false);
            // Clearing the text fires onValueChanged, but an empty string fails to parse, so the
            // slider is left alone.
            inputField.text = "";
        }
    }

    void UpdateText(float value)
    {
        // Whole numbers are truncated toward zero: 3.7 shows as "3" and -2.5 as "-2". The
        // invariant culture always writes '.', which matches UpdateSlider's parse.
        string text = slider.WholeNumbers ? ((int)value).ToString(CultureInfo.InvariantCulture) : value.ToString(CultureInfo.InvariantCulture);
        textFromSlider.text = text;
    }

    public void ShowInputField()
    {
        inputField.gameObject.SetActive(true);
        shownFrame = Time.frameCount;
        inputField.text = textFromSlider.text;
    }

    public void HideInputField()
    {
        // A focused field stays open while the user is typing.
        if (!inputField.isFocused)
            inputField.gameObject.SetActive(false);
    }

    public void ActivateInputField()
    {
        inputField.Select();
        inputField.ActivateInputField();
    }

    void UpdateSlider()
    {
        // NumberStyles.Float accepts a sign, a decimal point, an exponent and surrounding
        // whitespace, but not thousands separators. For example, "1e3" sets 1000.
        if (float.TryParse(inputField.text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            if (minOrMax == MinOrMax.Min)
                slider.LowValue = value;
            else
                slider.HighValue = value;
        }
    }
}
