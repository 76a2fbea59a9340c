/*
 * Turns mouse and keyboard input over one screen rectangle into a single camera action and move
 * delta per frame, which other code reads through ICameraControls. Until SetViewRect runs,
 * viewRect has zero size, so Update ignores all input. Each Update first clears the action and
 * delta. It then picks scroll zoom first, then right-button pan, then left-button orbit. The R
 * key, which raises ResetCamera, is only checked while the cursor is inside the rect.
 */
using UnityEngine;
using Oblevan.UI;

namespace Oblevan
{
	public class ResultsViewControls : MonoBehaviour, ICameraControls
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
			// The target's position is treated as the rect's centre, and its size is scaled by
			// lossyScale. For example, a 200×100 rect at scale 1 centred at (500, 300) covers x
			// 400–600 and y 250–350. Contains is later tested against Input.mousePosition, so
			// position and size must be in the same pixel space.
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

			// Outside the rect nothing is reported: any key press drops the toggle mode, the left
			// drag is cancelled and the cursor goes back to the default.
			if (!viewRect.Contains(Input.mousePosition))
			{
				if (Input.anyKeyDown)
				{
					toggleableAction = ToggleableAction.Default;
				}
				clickedOnRect = false;
				SetCursor(null);
				return;
			}

			if (Input.GetMouseButtonDown(1))
			{
				toggleableAction = ToggleableAction.Default;
			}

			usePanShortcut = Input.GetKey(KeyCode.Mouse1);

			// Re-anchors the drag origin when the right button goes down or up, so a pan's delta
			// is measured from where that press began.
			if (Input.GetKeyDown(KeyCode.Mouse1) || Input.GetKeyUp(KeyCode.Mouse1))
			{
				mouseDownPosition = Input.mousePosition;
			}

			// cameraAction was cleared at the top, so only toggleableAction decides whether the
			// zoom flag is refreshed; otherwise it keeps the previous frame's value.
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

			// The delta is the offset from the drag origin, not from the last frame, so it keeps
			// growing while the button is held. For example, with sensitivity (0.5, 0.5), a
			// 40-pixel drag to the right gives (20, 0).
			cameraMoveDelta = (Vector2)Input.mousePosition - mouseDownPosition;
			cameraMoveDelta.Scale(cameraMoveSensitivity);

			switch (toggleableAction)
			{
				case ToggleableAction.Default:
				case ToggleableAction.RotateCamera:
					if (useZoomShortcut)
					{
						float value = Input.GetAxis("Mouse ScrollWheel");
						cameraMoveDelta = value * cameraZoomSensitivity;
						cameraAction = CameraControlAction.ScrollZoom;
						// A wheel value within ±0.01 counts as no zoom.
						if (Mathf.Abs(value) <= 0.01f)
						{
							cameraAction = CameraControlAction.None;
						}
						break;
					}

					if (usePanShortcut)
					{
						cameraAction = CameraControlAction.Pan;
						// Pan reports the offset negated, while orbit keeps its sign.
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
