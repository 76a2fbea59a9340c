/*
 * Drives the color-map controls for the analyzed objects: two toggles choose between an HU-value
 * map and a distance map, and a range slider sets the distance window. Awake subscribes the
 * handlers once, and Initialize must then hand in the shared name-to-object dictionary. Every
 * handler walks that dictionary to push the chosen map to each object. The slider handler also
 * keeps the range from collapsing to a single value and writes the min and max labels.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace Oblevan
{
    public class ColorMapsPanel : MonoBehaviour
    {
        [SerializeField] private GameObject distanceMapGradient;
        [SerializeField] private RangeSlider distanceMapSlider;
        [SerializeField] private TextMeshProUGUI minDistanceText;
        [SerializeField] private TextMeshProUGUI maxDistanceText;
        [SerializeField] private Toggle huValuesColorMapToggle;
        [SerializeField] private Toggle distanceColorMapToggle;

        /// <summary>
        /// Starts empty so the handlers do nothing before Initialize. Initialize stores the
        /// caller's dictionary itself rather than a copy, so later changes the caller makes to it
        /// are seen here.
        /// </summary>
        private Dictionary<string, AnalyzedObject> analyzedObjects = new Dictionary<string, AnalyzedObject>();
        /// <summary>
        /// Low slider value from the previous change, used to tell which handle moved when both
        /// values meet.
        /// </summary>
        private float oldDistanceMapMin;

        public void Awake()
        {
            huValuesColorMapToggle.onValueChanged.AddListener((value) => { HUValuesColorMapToggled(value); });
            distanceColorMapToggle.onValueChanged.AddListener((value) => { DistanceColorMapToggled(value); });
            distanceMapSlider.OnValueChanged.AddListener((minValue, maxValue) => { DistanceMapValuesChanged(minValue, maxValue); });
        }

        public void Initialize(Dictionary<string, AnalyzedObject> analyzedObjects)
        {
            this.analyzedObjects = analyzedObjects;
            // Setting isOn raises the toggle's onValueChanged when the state actually changes, so
            // turning it on pushes the HU map to every object through the listener added in Awake.
            SetHUValuesToggleState(true);
            distanceMapGradient.SetActive(false);
        }

        public void SetVisible(bool value)
        {
            gameObject.SetActive(value);
        }

        public void SetHUValuesToggleState(bool isOn)
        {
            huValuesColorMapToggle.isOn = isOn;
        }

        public void SetDistanceMapSliderRange(float lowValue, float highValue)
        {
            distanceMapSlider.LowValue = lowValue;
            distanceMapSlider.HighValue = highValue;
        }

        /// <summary>
        /// Re-applies whichever map is currently selected; when the HU toggle is off, the distance
        /// map is taken to be the active one.
        /// </summary>
        public void ResetToggleState()
        {
            if (huValuesColorMapToggle.isOn)
            {
                HUValuesColorMapToggled(true);
            }
            else
            {
                DistanceColorMapToggled(true);
            }
        }

        private void HUValuesColorMapToggled(bool toggledOn)
        {
            // Turning a toggle off does nothing here; the map changes only when a toggle turns on.
            if (!toggledOn)
            {
                return;
            }

            foreach (AnalyzedObject analyzedObject in analyzedObjects.Values)
            {
                analyzedObject.ShowHUValuesColorMap();
            }
        }

        private void DistanceColorMapToggled(bool toggledOn)
        {
            if (toggledOn)
            {
                foreach (AnalyzedObject analyzedObject in analyzedObjects.Values)
                {
                    analyzedObject.ShowDistanceMap(distanceMapSlider.LowValue, distanceMapSlider.HighValue);
                }
            }
            // The gradient legend follows the distance toggle in both directions, so it hides when
            // that toggle turns off.
            distanceMapGradient.SetActive(toggledOn);
        }

        private void DistanceMapValuesChanged(float minValue, float maxValue)
        {
            // Equal ends are pulled apart by one. If the low handle moved onto the high one, it is
            // pushed down; otherwise the high end is pushed up. Example: previous min 10, new
            // values 20 and 20, so min becomes 19 and the range is 19 to 20.
            if (minValue == maxValue)
            {
                if (minValue != oldDistanceMapMin)
                {
                    minValue -= 1;
                    distanceMapSlider.LowValue = minValue;
                }
                else
                {
                    maxValue += 1;
                    distanceMapSlider.HighValue = maxValue;
                }
            }

            oldDistanceMapMin = minValue;

            // When the span is exactly one, the low label shows "19-" and only the high label
            // carries " MM"; otherwise both labels show the unit.
            minDistanceText.text = maxValue - minValue == 1 ? minValue + "-" : minValue + " MM";
            maxDistanceText.text = maxValue + " MM";

            foreach (AnalyzedObject analyzedObject in analyzedObjects.Values)
            {
                analyzedObject.ShowDistanceMap(minValue, maxValue);
            }
        }
    }
}
