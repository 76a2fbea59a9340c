using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Oblevan.UI
{
	public class Banner : MonoBehaviour
	{
		public event Action OnConfirm;
		public event Action OnActionPressed;
		public bool isVisible => gameObject.activeInHierarchy;

		[SerializeField] private TextMeshProUGUI displayText;
		[SerializeField] private Button confirmButton;
		[SerializeField] private Button actionButton;
		private Action currentAction;

		protected virtual void Awake()
		{
			confirmButton?.onClick.AddListener(Confirm);
			// Unlike confirmButton, actionButton is assumed to be assigned.
			actionButton.onClick.AddListener(() => OnActionPressed?.Invoke());
		}

		public void SetColor(Color32 color)
		{
			GetComponent<Image>().color = color;
		}

		public string GetText() => displayText.text;

		/// <summary>
		/// Show the banner, some notification has changed
		/// </summary>
		public virtual void Show(Notification notification)
		{
			displayText.text = notification.message.ToUpper();
			gameObject.SetActive(true);

			// need to add an invoke to it
			if (currentAction != null)
			{
				OnActionPressed -= currentAction;
				currentAction = null;
			}
			if (notification.action != null)
			{
				actionButton.gameObject.SetActive(true);
				actionButton.GetComponentInChildren<TextMeshProUGUI>().text = notification.actionName.ToUpper();
				// The previous notification's handler is removed above, so one press runs
				// only the current action.
				currentAction = notification.action;
				OnActionPressed += currentAction;
			}
			else
			{
				actionButton.gameObject.SetActive(false);
			}
		}

		public void Hide()
		{
			gameObject.SetActive(false);
		}

		/// <summary>
		/// The user has pressed the OK button, this means acknowledgement
		/// </summary>
		public void Confirm()
		{
			Hide();
			displayText.text = string.Empty;
			OnConfirm?.Invoke();
		}
	}
}
