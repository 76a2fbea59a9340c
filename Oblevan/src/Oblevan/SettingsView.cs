/*
 * Fills the networking settings form from the static Settings values and sends every later edit
 * through a Settings instance. Initialize must be called before Start, because Start uses the
 * panel manager that Initialize creates. Initialize also hooks the panel's toggle event up to that
 * manager, collapses the panel and fills the fields. Each field's change listener forwards a key
 * name, the "Networking" section and the new text to OnSettingValueChanged, which stores the
 * change and reveals a note on the first edit.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace Oblevan
{
	public class SettingsView : MonoBehaviour, ITabView
	{
		public int viewIndex { get; set; }

		[Header("Settings Panels")]
		[SerializeField] private UI.PanelBox networkingPanel;

		[Header("Networking Settings")]
		[SerializeField] private TextMeshProUGUI networkingNoteText;
		[SerializeField] private Toggle runDicomServerOnStartup;
		[SerializeField] private TMP_InputField inPortInputField;
		[SerializeField] private TMP_InputField inLocalAEInputField;
		[SerializeField] private TMP_InputField outIPInputField;
		[SerializeField] private TMP_InputField outPortInputField;
		[SerializeField] private TMP_InputField outLocalAEInputField;
		[SerializeField] private TMP_InputField outRemoteAEInputField;

		private UI.PanelManager panelManager;
		private Settings settings;
		private bool networkingSettingsChanged;

		public void Initialize()
		{
			panelManager = new UI.PanelManager();
			networkingPanel.OnContentToggled += panelManager.SelectPanel;
			networkingPanel.Collapse();

			InitializeSettings();
		}

		private void Start()
		{
			// The note stays hidden until the first edit turns it on in OnSettingValueChanged.
			networkingNoteText.enabled = false;
			panelManager.SelectPanel(networkingPanel);
		}

		public UI.PanelBox[] GetPanels() => new UI.PanelBox[] { networkingPanel };

		public void SetVisible(bool value) => gameObject.SetActive(value);

		private void InitializeSettings()
		{
			settings = new Settings();

			runDicomServerOnStartup.isOn = Settings.RunDicomServerOnStartup;
			// A stored port of -1 is shown as an empty field rather than as "-1".
			inPortInputField.text = Settings.InboundPort == -1 ? string.Empty : Settings.InboundPort.ToString();
			inLocalAEInputField.text = Settings.InboundLocalAE;
			outIPInputField.text = Settings.OutboundIP;
			outPortInputField.text = Settings.OutboundPort == -1 ? string.Empty : Settings.OutboundPort.ToString();
			outLocalAEInputField.text = Settings.OutboundLocalAE;
			outRemoteAEInputField.text = Settings.OutboundRemoteAE;

			// The listeners are added only after the fields are filled, so filling them does not
			// count as an edit. The toggle's bool is sent as its string form, "True" or "False".
			runDicomServerOnStartup.onValueChanged.AddListener((value) => OnSettingValueChanged("RunDSOnStart", "Networking", value.ToString()));
			inPortInputField.onValueChanged.AddListener((value) => OnSettingValueChanged("InPort", "Networking", value));
			inLocalAEInputField.onValueChanged.AddListener((value) => OnSettingValueChanged("InLocalAE", "Networking", value));
			outIPInputField.onValueChanged.AddListener((value) => OnSettingValueChanged("OutIP", "Networking", value));
			outPortInputField.onValueChanged.AddListener((value) => OnSettingValueChanged("OutPort", "Networking", value.ToString()));
			outLocalAEInputField.onValueChanged.AddListener((value) => OnSettingValueChanged("OutLocalAE", "Networking", value.ToString()));
			outRemoteAEInputField.onValueChanged.AddListener((value) => OnSettingValueChanged("OutRemoteAE", "Networking", value.ToString()));
		}

		/// <summary>
		/// Every edit is passed to settings.ChangeSetting. The flag makes the note switch on only
		/// once, and nothing in this class clears it.
		/// </summary>
		public void OnSettingValueChanged(string name, string section, string value)
		{
			settings.ChangeSetting(name, section, value);

			if (!networkingSettingsChanged)
			{
				networkingSettingsChanged = true;
				networkingNoteText.enabled = true;
			}
		}
	}
}
