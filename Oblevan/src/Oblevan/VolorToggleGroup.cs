/*
 * Links one labelled row of controls to a mesh slot's visibility, a contour's enabled flag and the
 * transparency of the slot's material. Init binds the targets and sets both toggles, and Start
 * adds the listeners that forward later changes.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Oblevan
{
	public class VolorToggleGroup : MonoBehaviour
	{
		[SerializeField] private Text label;
		[SerializeField] private Slider transparencySlider;
		[SerializeField] private Toggle volorToggle;
		[SerializeField] private Toggle contourToggle;

		private MeshDisplaySlot displaySlot;
		private AdvancedContour contour;

		private void Start()
		{
			// If Init runs before Start, its toggle settings are not forwarded to the slot or
			// contour, because these listeners do not exist yet.
			volorToggle.onValueChanged.AddListener((value) => OnVolorToggled(value));
			contourToggle.onValueChanged.AddListener((value) => OnContourToggled(value));
			transparencySlider.onValueChanged.AddListener((value) => OnTransparencyChanged(value));
		}

		public void Init(string label, MeshDisplaySlot displaySlot, AdvancedContour contour, bool isEnabled = false)
		{
			this.label.text = label;
			this.displaySlot = displaySlot;
			this.contour = contour;

			volorToggle.isOn = isEnabled;
			contourToggle.isOn = isEnabled;
		}

		private void OnVolorToggled(bool value)
		{
			if (displaySlot != null)
				displaySlot.SetVisible(value);
		}

		private void OnContourToggled(bool value)
		{	
			if (contour != null)
				contour.Enabled = value;
		}

		/// <summary>
		/// The value goes to sharedMaterial, so every renderer using that material changes.
		/// displaySlot must already be set by Init. Setting the slider back to the same value
		/// raises no new change event, so calling this from the slider does not loop.
		/// </summary>
		public void OnTransparencyChanged(float value)
		{
			displaySlot.GetComponent<Renderer>().sharedMaterial.SetFloat("_Transparency", value);
			transparencySlider.value = value;
		}

		public void ToggleVolor(bool value)
		{
			volorToggle.isOn = value;
		}

		public void ToggleContour(bool value)
		{
			contourToggle.isOn = value;
		}
	}
}
