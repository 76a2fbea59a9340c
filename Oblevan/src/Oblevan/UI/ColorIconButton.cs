/*
 * A Button that can tint a separate status icon image with any colour.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Oblevan.UI
{
	public class ColorIconButton : Button
	{
		[SerializeField] private Image statusIcon;

		public void SetStatusIconColor(Color32 color)
		{
			statusIcon.color = color;
		}
	}
}
