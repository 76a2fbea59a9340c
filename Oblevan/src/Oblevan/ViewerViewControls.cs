/*
 * Turns mouse and keyboard input over one screen rectangle into a single camera action and move
 * delta per frame, exposed through ICameraControls. viewRect starts with zero size, so no input
 * counts until SetViewRect runs. Each Update clears the action and delta first. It then chooses
 * scroll zoom over right-button pan over left-button orbit. The R key raises ResetCamera only
 * while the cursor is inside the rect. Unlike the results view, leaving the rect does not reset
 * the cursor.
 */
using UnityEngine;
using Oblevan.UI;

namespace Oblevan
{
	public class ViewerViewControls : MonoBehaviour, ICameraControls
	{
		public event System.Action ResetCamera;

		private enum ToggleableAction
		{
			Default,
			RotateCamera
		}

		[Header("Camera Controls")]
		[SerializeField] private Vector2 cameraMoveSensitivity = Vector2.one;
		[SerializeField] private Vector2 cameraZoomSensitivity = Vector2.one;

		private Vector2 mouseDownPosition = Vector2.zero;
		private ToggleableAction toggleableAction = ToggleableAction.Default;
		private bool clickedOnRect = false;
		private CameraControlAction cameraAction;
		private Vector2 cameraMoveDelta;
		private bool useZoomShortcut = false;
		private bool usePanShortcut = false;
		private Rect viewRect;

		CameraControlAction ICameraControls.action => cameraAction;
		Vector2 ICameraControls.moveDelta => cameraMoveDelta;

		public void SetViewRect(RectTransform viewTarget)
		{
			var size = Vector2.Scale(viewTarget.rect.size, viewTarget.lossyScale);
			// The target's position is used as the rect's centre and its size is scaled by
			// lossyScale. For example, a 300×200 rect at scale 1 centred at (400, 400) spans x
			// 250–550 and y 300–500. The rect must be in the same pixel space as
			// Input.mousePosition.
			viewRect = new Rect((Vector2)viewTarget.transform.position - size * 0.5f, size);
		}

		private static void SetCursor(Texture2D texture)
		{
			Cursor.SetCursor(texture, Vector2.zero, CursorMode.Auto);
		}

		private void Update()
		{
			cameraAction = CameraControlAction.None;
			cameraMoveDelta = Vector2.zero;

			// Outside the rect nothing is reported: any key press returns the toggle mode to
			// Default and the left drag is cancelled.
			if (!viewRect.Contains(Input.mousePosition))
			{
				if (Input.anyKeyDown)
				{
					toggleableAction = ToggleableAction.Default;
				}
				clickedOnRect = false;
				return;
			}

			if (Input.GetMouseButtonDown(1))
			{
				toggleableAction = ToggleableAction.Default;
			}

			usePanShortcut = Input.GetKey(KeyCode.Mouse1);

			// The drag origin is re-anchored on both press and release of the right button, so a
			// pan measures from where it started.
			if (Input.GetKeyDown(KeyCode.Mouse1) || Input.GetKeyUp(KeyCode.Mouse1))
			{
				mouseDownPosition = Input.mousePosition;
			}

			// cameraAction is always None here after the reset at the top, so the toggle mode
			// alone decides whether the zoom flag is refreshed this frame.
			if (cameraAction == CameraControlAction.None && toggleableAction == ToggleableAction.Default)
			{
				float delta = Input.GetAxis("Mouse ScrollWheel");
				useZoomShortcut = Mathf.Abs(delta) > 0.01f;
			}

			if (Input.GetMouseButtonDown(0))
			{
				mouseDownPosition = Input.mousePosition;
			}

			if (Input.GetMouseButtonDown(0))
			{
				clickedOnRect = true;
			}

			if (Input.GetMouseButtonUp(0))
			{
				clickedOnRect = false;
			}

			// The offset is measured from the drag origin, not from the last frame. For example,
			// with sensitivity (2, 1), a drag of (10, 5) gives (20, 5).
			cameraMoveDelta = (Vector2)Input.mousePosition - mouseDownPosition;
			cameraMoveDelta.Scale(cameraMoveSensitivity);

			// Both modes follow the same order: a wheel move this frame zooms, a held right button
			// pans, and a left drag that began inside the rect orbits.
			switch (toggleableAction)
			{
				case ToggleableAction.Default:
				case ToggleableAction.RotateCamera:
					if (useZoomShortcut)
					{
						float value = Input.GetAxis("Mouse ScrollWheel");
						cameraMoveDelta = value * cameraZoomSensitivity;
						cameraAction = CameraControlAction.ScrollZoom;
						// A wheel value of magnitude 0.01 or less counts as no zoom.
						if (Mathf.Abs(value) <= 0.01f)
						{
							cameraAction = CameraControlAction.None;
						}
						break;
					}

					if (usePanShortcut)
					{
						cameraAction = CameraControlAction.Pan;
						// Pan reports the offset negated; orbit keeps its sign.
						cameraMoveDelta *= -1;
						break;
					}

					if (!clickedOnRect)
					{
						cameraAction = CameraControlAction.None;
						break;
					}

					cameraAction = CameraControlAction.OrbitTumble;
					break;
			}

			// R resets the camera, as in the 3D tab.
			if (Input.GetKeyDown(KeyCode.R))
			{
				ResetCamera?.Invoke();
			}
		}
	}
}
