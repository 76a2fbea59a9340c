using System.Linq;
using UnityEngine;
using TMPro;

namespace Oblevan.UI
{
	/// <summary>
	/// Static facade over the one scene instance; Awake must run before any static call.
	/// </summary>
	public class StatusDisplay : MonoBehaviour
	{
		private static StatusDisplay instance;

		private TextMeshProUGUI textObject;
		private AnimatedLoadingIcon loadingIcon;
		private string[] statusMessages;

		public static void SetVisible(bool value) => instance.gameObject.SetActive(value);

		private void Awake()
		{
			instance = this;
			textObject = GetComponentInChildren<TextMeshProUGUI>();
			loadingIcon = GetComponentInChildren<AnimatedLoadingIcon>();

			// this is never shown at the beginning
			SetVisible(false);
		}

		/// <summary>
		/// Must be called before SetStatus, since the message array is sized here.
		/// </summary>
		public static void SetViewCount(int count)
		{
			instance.statusMessages = Enumerable.Repeat(string.Empty, count).ToArray();
		}

		/// <summary>
		/// animated shows the loading icon beside the message; a message always brings the display up,
		/// which is what forcePopup asks for.
		/// </summary>
		public static void SetStatus(string message = null, int viewIndex = 0, bool logMessage = true, bool animated = false, bool forcePopup = false)
		{
			if (instance.loadingIcon != null)
			{
				instance.loadingIcon.isVisible = animated;
			}
			// A null message clears the slot for that view.
			if (message != null)
			{
				if (logMessage)
				{
					Debug.Log(message);
				}

				instance.statusMessages[viewIndex] = message;
				// Index 0 overrides the display; other views are joined line by line.
				instance.textObject.text = (viewIndex == 0) ? instance.statusMessages[0].ToUpper() : instance.CreateStatusText()?.ToUpper();
				SetVisible(true);
				return;
			}

			instance.statusMessages[viewIndex] = string.Empty;
			var text = instance.CreateStatusText();
			instance.textObject.text = text?.ToUpper();

			// Hidden only when no message from view 1 upward remains; a message for view 0 is not
			// taken into account here.
			if (text == string.Empty)
			{
				SetVisible(false);
			}
		}

		private string CreateStatusText()
		{
			string text = string.Empty;
			// skip the first element because that's always the main view's text
			foreach (string message in instance.statusMessages.Skip(1))
			{
				// views without a message are skipped
				if (message != string.Empty)
				{
					text += message + "\n";
				}
			}
			return text;
		}

		public static string GetStatus(int viewIndex = 0)
		{
			return instance.statusMessages[viewIndex];
		}
	}
}
