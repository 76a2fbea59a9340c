using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

namespace Oblevan.UI
{
    /// <summary>
    /// Class <c>CustomDropdown</c> defines a custom dropdown UI element, consisting of:
    /// <list type="number">
    /// <item>
    /// <description>a dropdown button with a label,</description>
    /// </item>
    /// <item>
    /// <description>a downward-facing arrowhead icon.</description>
    /// </item>
    /// </list>
    /// </summary>
    public class CustomDropdown : MonoBehaviour
    {
        /// <summary>
        /// Class <c>Value</c> that represents a value entry within a dropdown.
        /// </summary>
        public class Value
        {
            /// <summary>
            /// A reference to the dropdown's corresponding GameObject.
            /// </summary>
            public readonly GameObject gameObject;
            /// <summary>
            /// A reference to the dropdown's corresponding Button component.
            /// </summary>
            public readonly Button button;
            /// <summary>
            /// The dropdown's value.
            /// </summary>
            public readonly string name;
            /// <summary>
            /// Position assigned at creation, counted up from the start index passed to SetValues,
            /// so the first value gets that start index.
            /// </summary>
            public readonly int index;
            /// <summary>
            /// The button's default color.
            /// </summary>
            private Color normalColor;
            /// <summary>
            /// The button's highlighted color, used for UX feedback mechanisms.
            /// </summary>
            private Color highlightedColor;
            /// <summary>
            /// The button's selected color.
            /// </summary>
            private Color selectedColor;

            /// <summary>
            /// Raised with this entry when its button is clicked; the owning dropdown subscribes to
            /// it after all entries are built.
            /// </summary>
            public event Action<Value> OnValueSelected;

            /// <summary>
            /// Dropdown value constructor.
            /// </summary>
            /// <param name="prefab"></param>
            /// <param name="parent"></param>
            /// <param name="value"></param>
            public Value(GameObject prefab, Transform parent, string value, int index)
            {
                // The clone is not parented on creation; it is reparented below and its scale
                // reset to one, so a parent with a different scale does not shrink or grow the
                // entry.
                gameObject = Instantiate(prefab);
                gameObject.name = value;
                gameObject.transform.SetParent(parent);
                gameObject.transform.localScale = new Vector3(1, 1, 1);

                button = gameObject.GetComponent<Button>();
                // Only the displayed text is upper-cased; the stored name and dictionary key keep
                // the caller's casing.
                button.GetComponentInChildren<TextMeshProUGUI>().text = value.ToUpper();
                button.onClick.AddListener(delegate
                {
                    OnValueSelected?.Invoke(this);
                });

                name = value;
                this.index = index;
                normalColor = button.colors.normalColor;
                // The pressed color doubles as the selected color, so a selected entry looks the
                // same as one being held down.
                selectedColor = button.colors.pressedColor;
            }

            /// <summary>
            /// Method <c>SetSelected</c> highlights a dropdown value as selected, reinforcing UX
            /// and letting the user know this dropdown's selected value as a fall back from any
            /// dynamic label update mechanisms.
            /// </summary>
            /// <param name="isSelected"></param>
            public void SetSelected(bool isSelected)
            {
                // Only the normal color is swapped, so hover and press feedback still use the
                // prefab's colors while selected.
                if (isSelected)
                {
                    ColorBlock colorBlock = button.colors;
                    colorBlock.normalColor = selectedColor;
                    button.colors = colorBlock;
                }
                else
                {
                    ColorBlock colorBlock = button.colors;
                    colorBlock.normalColor = normalColor;
                    button.colors = colorBlock;
                }
            }
        }
        [Header("Column Settings"), SerializeField]
        private RectOffset columnPadding;
        [SerializeField]
        private float columnSpacing;
        [SerializeField]
        private int valuesPerColumn;

        [Header("Value Settings"), SerializeField]
        private GameObject valuePrefab;
        [SerializeField]
        private RectOffset valuePadding;
        [SerializeField]
        private float valueSpacing;

        [Header("General Settings"), SerializeField]
        private bool updateLabelAutomatically = true;

        /// <summary>
        /// The button component that serves as the dropdown's label and header.
        /// </summary>
        [NonSerialized]
        public Button label;
        /// <summary>
        /// Content GameObject containing the dropdown's values.
        /// </summary>
        private GameObject content;
        /// <summary>
        /// All of the dropdown's values, indexed by their respective names.
        /// </summary>
        public Dictionary<string, Value> values = new();
        /// <summary>
        /// The label's text.
        /// </summary>
        private TextMeshProUGUI labelText;
        /// <summary>
        /// Raw label text before upper-casing, returned by GetLabelText; empty when nothing is
        /// selected or after Clear.
        /// </summary>
        private string _labelText;
        /// <summary>
        /// The arrowhead icon located at the dropdown label's end.
        /// </summary>
        private RectTransform labelIcon;
        /// <summary>
        /// The dropdown's default label, displayed if no values exist or no value is selected AND
        /// the label is being updated automatically.
        /// </summary>
        private string defaultLabel;
        /// <summary>
        /// The currently selected dropdown value.
        /// </summary>
        private Value selectedValue;
        /// <summary>
        /// Represents an ongoing index that gives each value a unique index.
        /// </summary>
        private int rollingIndex;
        /// <summary>
        /// Represents a boolean flag that indicates whether the dropdown has been initialized.
        /// </summary>
        private bool isInitialized = false;

        /// <summary>
        /// Whether the dropdown is currently active.
        /// </summary>
        private bool isActive
        {
            get
            {
                // Reads the hierarchy state, so this is false whenever the dropdown itself is
                // hidden, even if the content is still set active.
                return content.activeInHierarchy;
            }
        }

        /// <summary>
        /// Method <c>ToggleDropdown</c> toggles the dropdown's activity.
        /// </summary>
        private void ToggleDropdown()
        {
            if (isActive)
            {
                content.SetActive(false);
                // The arrow icon is flipped vertically by scale: y of 1 points down (closed), -1
                // points up (open).
                labelIcon.localScale = new Vector3(1, 1, 1);

                // Clearing the event-system selection stops the label button from staying in its
                // selected tint after the list closes.
                EventSystem.current.SetSelectedGameObject(null);
            }
            else
            {
                content.SetActive(true);
                labelIcon.localScale = new Vector3(1, -1, 1);
            }
        }

        /// <summary>
        /// Method <c>Initialize</c> initializes the dropdown, retrieving intrinsic references and
        /// creating necessary UI components. Should only be invoked once per dropdown.
        /// </summary>
        private void Initialize()
        {
            // Retrieve the label button.
            label = GetComponentInChildren<Button>();
            label.onClick.AddListener(delegate
            {
                ToggleDropdown();
            });

            // Retrieve the label text.
            labelText = label.GetComponentInChildren<TextMeshProUGUI>();

            // Retrieve the label icon.
            labelIcon = label.transform.Find("Icon").gameObject.GetComponent<RectTransform>();

            // Default the label to whatever is set in the inspector.
            defaultLabel = labelText.text;

            // Retrieve the content.
            content = transform.Find("Content").gameObject;
        }

        /// <summary>
        /// Hides the whole dropdown, including its label, not just the value list.
        /// </summary>
        public void SetVisible(bool value)
        {
            gameObject.SetActive(value);
        }

        /// <summary>
        /// Method <c>OnValueSelected</c> handles dropdown value selection delegates.
        /// </summary>
        /// <param name="value"></param>
        private void OnValueSelected(Value value)
        {
            // Selecting a value always closes the list; picking the already selected value clears
            // the selection instead.
            SetSelectedValue(value);
            ToggleDropdown();
        }

        /// <summary>
        /// Method <c>SetSelectedValue</c> sets the dropdown's selected value by its identifier name.
        /// </summary>
        /// <param name="name"></param>
        public void SetSelectedValue(string name)
        {
            // Throws if the name is not a key; the empty string is always a key after SetValues
            // and maps to no selection.
            SetSelectedValue(values[name]);
        }

        /// <summary>
        /// Method <c>SetSelectedValue</c> sets the dropdown's selected value by its reference.
        /// </summary>
        /// <param name="value"></param>
        private void SetSelectedValue(Value value)
        {
            // Choosing the current value again toggles it off, and a null value (the empty-string
            // entry) also means "no selection".
            if (value == selectedValue || value == null)
            {
                // Deselect the currently selected value (if any).
                if (selectedValue != null)
                {
                    selectedValue.SetSelected(false);
                }
                selectedValue = null;

                // With automatic updates off, the label keeps whatever SetLabelText(string) last
                // wrote.
                if (updateLabelAutomatically)
                {
                    SetLabelText();
                }
            }
            else
            {
                // Deselect the currently selected value (if any).
                if (selectedValue != null)
                {
                    selectedValue.SetSelected(false);
                }
                // Select this value.
                value.SetSelected(true);

                // Assign this value to the dropdown.
                selectedValue = value;

                if (updateLabelAutomatically)
                {
                    SetLabelText();
                }
            }
        }

        /// <summary>
        /// Method <c>GetSelectedValue</c> returns the dropdown's currently selected value.
        /// </summary>
        /// <returns></returns>
        public Value GetSelectedValue()
        {
            return selectedValue;
        }

        /// <summary>
        /// Returns 0 when nothing is selected, so callers cannot tell "no selection" apart from a
        /// value whose index is 0; with the default start index of 1, real values begin at 1.
        /// </summary>
        public int GetSelectedValueIndex()
        {
            if(selectedValue != null)
            {
                return selectedValue.index;
            }
            return 0;
        }

        /// <summary>
        /// Method <c>SetLabelText</c> sets the dropdown's label text according to the current
        /// selected value.
        /// </summary>
        private void SetLabelText()
        {
            // Each automatic update resets the font size to 14, overriding any size set elsewhere.
            labelText.fontSize = 14;
            if (selectedValue != null)
            {
                _labelText = selectedValue.name;
                labelText.text = selectedValue.name.ToUpper();
            }
            else
            {
                _labelText = string.Empty;
                // The visible label falls back to the inspector text captured at initialization,
                // while the stored raw label becomes empty.
                labelText.text = defaultLabel;
            }
        }

        /// <summary>
        /// Method <c>SetLabelText</c> sets the dropdown's label text according to a custom input.
        /// </summary>
        /// <param name="text"></param>
        public void SetLabelText(string text)
        {
            _labelText = text;
            // A null text throws here.
            labelText.text = text.ToUpper();
        }

        public string GetLabelText()
        {
            return _labelText;
        }

        /// <summary>
        /// Method <c>SetValues</c> fills the dropdown's values with a set of supplied strings and
        /// subsequently dynamically resizes the dropdown accordingly.
        /// </summary>
        /// <param name="_values"></param>
        public void SetValues(List<string> _values, int startIndex = 1)
        {
            // Initialization runs lazily on the first fill, so the label and content references
            // are null until SetValues has been called once.
            if (!isInitialized)
            {
                Initialize();
                isInitialized = true;
            }

            // Pre-decremented so that the first ++rollingIndex yields startIndex.
            rollingIndex = startIndex - 1;

            // Calculate the total amount of values taken up by the dropdown.
            int valuesCount = _values.Count;
            // Calculate the total amount of columns that the dropdown will occupy.
            int columnCount = Mathf.CeilToInt((float)valuesCount / valuesPerColumn);

            // Initialize the dropdown's values dictionary.
            values = new Dictionary<string, Value>(valuesCount);
            // Create a null value for the "no value set" option.
            values.Add(string.Empty, null);

            // The dropdown's width.
            float width;
            // The dropdown's height.
            float height;

            // Calculate the dropdown's width.
            width = valuePrefab.GetComponent<RectTransform>().rect.width * columnCount + columnSpacing * (columnCount - 1) + columnPadding.left + columnPadding.right + valuePadding.left + valuePadding.right;
            // Calculate the dropdown's height.
            height = valuesCount <= valuesPerColumn
                // There are fewer values than there are maximum values per column, so the dropdown's height
                // should simply be proportional to how many values there are.
                ? valuePrefab.GetComponent<RectTransform>().rect.height * valuesCount + columnPadding.top + columnPadding.bottom + valueSpacing * (valuesCount - 1) + valuePadding.top + valuePadding.bottom
                // There are enough values to satisfy a whole column, so the dropdown's height should equal
                // that of the maximum amount of values per column.
                : valuePrefab.GetComponent<RectTransform>().rect.height * valuesPerColumn + columnPadding.top + columnPadding.bottom + valueSpacing * (valuesPerColumn - 1) + valuePadding.top + valuePadding.bottom;

            // Resize the dropdown accordingly.
            content.GetComponent<RectTransform>().sizeDelta = new Vector2(width, height);

            // Set the layout group's attributes accordingly.
            HorizontalLayoutGroup columnsLayout = content.GetComponent<HorizontalLayoutGroup>();
            // The serialized RectOffset instance is assigned directly, so the layout group and
            // this component share it.
            columnsLayout.padding = columnPadding;
            columnsLayout.spacing = columnSpacing;

            // Retrieve the dropdown's transform.
            Transform columnsPanelTransform = content.gameObject.transform;
            // Reparents the content to this dropdown on every fill.
            columnsPanelTransform.SetParent(transform);

            // Create columns.
            for (int i = 0; i < columnCount; i++)
            {
                // Create new dropdown column.
                GameObject column = new("Column");
                column.transform.SetParent(columnsPanelTransform);
                column.transform.localScale = new Vector3(1, 1, 1);

                // Create column layout group.
                VerticalLayoutGroup layoutGroup = column.AddComponent<VerticalLayoutGroup>();
                // Entries keep the prefab's own height instead of stretching to fill the column,
                // which keeps them in step with the height calculated above.
                layoutGroup.childControlHeight = false;
                layoutGroup.childForceExpandHeight = false;
                layoutGroup.padding = valuePadding;
                layoutGroup.spacing = valueSpacing;

                // Retrieve column transform.
                Transform columnTransform = column.gameObject.transform;

                // Calculate how many values are in this column.
                int columnSize = Mathf.CeilToInt(valuesCount - (valuesPerColumn * i));

                // Fill each column with their respective values.
                for (int j = 0; j < valuesPerColumn && j < columnSize; j++)
                {
                    // Keys keep the caller's casing, so SetSelectedValue must be given the same
                    // casing as the supplied list.
                    values.Add
                    (
                        _values[j + (valuesPerColumn * i)],
                        new Value(valuePrefab, columnTransform, _values[j + (valuesPerColumn * i)], ++rollingIndex)
                    );
                }
            }

            // Attach delegates to the dropdown's values.
            foreach (Value value in values.Values.Skip(1))
            {
                // Subscribed once per fresh entry; the entries are rebuilt on each call, so
                // handlers do not stack.
                value.OnValueSelected += OnValueSelected;
            }
        }

        /// <summary>
        /// Method <c>GetValues</c> returns all of the dropdown's values.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<Value> GetValues()
        {
            // Skips the empty-string placeholder, relying on it being the first entry in the
            // dictionary.
            return values.Values.Skip(1);
        }

        /// <summary>
        /// Method <c>Clear</c> removes all previous dropdown value entries.
        /// </summary>
        public void Clear()
        {
            // Before the first SetValues the references are null, so Clear does nothing in that
            // case.
            if (isInitialized)
            {
                if (values.ContainsKey(string.Empty))
                {
                    // Passing the empty key resolves to null, which deselects the current value
                    // and resets the label when automatic updates are on.
                    SetSelectedValue(string.Empty);
                }

                values.Clear();
                foreach (Transform child in content.transform)
                {
                    // Destroy is deferred to the end of the frame, so the old columns still exist
                    // and still take up layout space this frame.
                    Destroy(child.gameObject);
                }

                _labelText = string.Empty;
            }
        }
    }
}
