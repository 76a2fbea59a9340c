/*
 * Turns mouse and keyboard input over a rectangular screen area into a camera action and a
 * movement vector, which other code reads through the ICameraControls properties. Update
 * recomputes both each frame. It ignores input over UI elements and drops everything when the
 * pointer leaves the view rect. Otherwise it picks the action from the mode chosen with the pan or
 * zoom buttons, or from middle-drag and scroll-wheel shortcuts in the default mode. Until
 * SetViewRect is called the rect is empty, so Update reports no action.
 */
#region

using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
#endregion

namespace Oblevan
{
	public class OsteotomyViewControls : MonoBehaviour, ICameraControls
	{
		/// <summary>
		/// Drag anchor, set on a left or middle press and on a middle release; moveDelta is
		/// measured from it, so the delta grows over a drag instead of being per-frame.
		/// </summary>
		Vector2 mouseDownPosition = Vector2.zero;

		[SerializeField] Vector2 cameraMoveSensitivity = Vector2.one;
		/// <summary>
		/// In ScrollZoom the scroll value is multiplied by this vector.
		/// </summary>
		[SerializeField] Vector2 cameraZoomSensitivity = Vector2.one;

		ToggleableAction toggleableAction;
		/// <summary>
		/// True only between a left press inside the view rect and its release; button-driven modes
		/// and orbiting report no action while false.
		/// </summary>
		bool clickedOnRect;


		#region Camera Controls
		[Header("Camera Controls")]

		[SerializeField] Button zoomCameraButton = null;
		[SerializeField] Button panCameraButton = null;

		CameraControlAction cameraAction = CameraControlAction.None;
		Vector2 cameraMoveDelta = Vector2.zero;

		bool useZoomShortcut;
		bool usePanShortcut;
		#endregion

		#region Cursors
		[Header("Cursors")]
		[SerializeField] Texture2D zoomCameraCursorImage = null;
		[SerializeField] Texture2D panCameraCursorImage = null;
		#endregion


		public event Action ResetCamera;
		Rect viewRect;


		private static void SetCursor(Texture2D texture, Vector2 offset)
		{
			Cursor.SetCursor(texture, offset, CursorMode.Auto);
		}

		public void SetViewRect(RectTransform viewTarget)
		{
			// Rect size times lossy scale gives the world size, and the transform position is
			// treated as the centre. Example: a 400x300 rect at scale 1 positioned at (600,400)
			// yields a Rect from (400,250) of 400x300. It is compared directly with
			// Input.mousePosition, so world units must match screen pixels.
			var viewSize = Vector2.Scale(viewTarget.rect.size, viewTarget.lossyScale);
			viewRect = new Rect(
				(Vector2)viewTarget.transform.position - viewSize * 0.5f,
				viewSize
			);
		}

		private static void SetCursor(Texture2D texture)
		{
			Cursor.SetCursor(texture, Vector2.zero, CursorMode.Auto);
		}

		void Start()
		{
			panCameraButton.onClick.AddListener(() => SwitchToggleableAction(ToggleableAction.PanCamera));
			zoomCameraButton.onClick.AddListener(() => SwitchToggleableAction(ToggleableAction.ZoomCamera));
		}



		void SwitchToggleableAction(ToggleableAction toggleAction)
		{
			ToggleToggleableAction(toggleAction);

			// The hotspot is the texture centre. Pressing the active mode's button again turns the
			// mode off yet still sets this cursor; Update's Default branch clears it on the next
			// frame inside the view.
			switch (toggleAction)
			{
				case ToggleableAction.ZoomCamera:
					{
						SetCursor(zoomCameraCursorImage, new Vector2(zoomCameraCursorImage.width / 2, zoomCameraCursorImage.height / 2));
						break;
					}
				case ToggleableAction.PanCamera:
					{
						SetCursor(panCameraCursorImage, new Vector2(panCameraCursorImage.width / 2, panCameraCursorImage.height / 2));
						break;
					}
				default:
					// Only the pan and zoom buttons call this, so RotateCamera and Default would
					// land here.
					throw new InvalidOperationException("Invalid enum case");
			}
		}



		void ToggleToggleableAction(ToggleableAction target)
		{
			// Selecting the already active mode turns it off and drops the current action.
			if (toggleableAction == target)
			{
				toggleableAction = ToggleableAction.Default;
				cameraAction = CameraControlAction.None;
				return;
			}

			toggleableAction = target;
		}



		void Update()
		{
			// Over a UI element, the previous frame's action and delta stay in place; only a left
			// release is tracked, so that drag ends.
			if (EventSystem.current.IsPointerOverGameObject())
			{
				if (Input.GetMouseButtonUp(0))
				{
					clickedOnRect = false;
				}
				return;
			}

			cameraAction = CameraControlAction.None;
			cameraMoveDelta = Vector2.zero;

			// Outside the view, any key press also leaves the button mode.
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

			usePanShortcut = Input.GetKey(KeyCode.Mouse2);

			if (Input.GetKeyDown(KeyCode.Mouse2))
			{
				mouseDownPosition = Input.mousePosition;
			}

			if (Input.GetKeyUp(KeyCode.Mouse2))
			{
				mouseDownPosition = Input.mousePosition;
			}

			// cameraAction was just reset, so scroll shortcuts are detected only in Default mode.
			if (cameraAction == CameraControlAction.None && toggleableAction == ToggleableAction.Default)
			{
				var scrollDelta = Input.GetAxis("Mouse ScrollWheel");
				useZoomShortcut = Mathf.Abs(scrollDelta) > 0.01f;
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



			// Example: anchor (100,100), mouse (110,95) and sensitivity (2,1) give (20,-5).
			cameraMoveDelta = (Vector2)Input.mousePosition - mouseDownPosition;
			cameraMoveDelta.Scale(cameraMoveSensitivity);


			switch (toggleableAction)
			{
				case ToggleableAction.PanCamera:
					cameraAction = CameraControlAction.Pan;
					break;
				case ToggleableAction.ZoomCamera:
					cameraAction = CameraControlAction.Zoom;
					break;
				case ToggleableAction.RotateCamera:
				// Default mode orbits on left-drag and clears any mode cursor.
				case ToggleableAction.Default:
					cameraAction = CameraControlAction.OrbitTumble;
					SetCursor(null, Vector2.zero);
					break;
			}

			if (!clickedOnRect)
			{
				cameraAction = CameraControlAction.None;
			}

			if (cameraAction == CameraControlAction.Pan)
			{
				// when you pan, you're dragging the ground rather than the camera so vector needs to negate.
				cameraMoveDelta *= -1;
			}

			if (toggleableAction == ToggleableAction.Default)
			{
				if (useZoomShortcut)
				{
					var scrollDelta = Input.GetAxis("Mouse ScrollWheel");
					// Scroll replaces the drag delta and applies even without a left click; a
					// scroll of magnitude 0.01 or less yields no action.
					cameraMoveDelta = scrollDelta * cameraZoomSensitivity;
					cameraAction = CameraControlAction.ScrollZoom;

					if (Mathf.Abs(scrollDelta) <= 0.01f)
					{
						cameraAction = CameraControlAction.None;
					}
				}

				// Middle-drag pans whether or not clickedOnRect is set and overrides scroll zoom,
				// with the delta measured from the middle press.
				if (usePanShortcut)
				{
					cameraAction = CameraControlAction.Pan;
					cameraMoveDelta *= -1;
				}
			}

			// R resets the camera, as in the 3D tab.
			if (Input.GetKeyDown(KeyCode.R))
			{
				ResetCamera?.Invoke();
			}
		}

		public void Enable()
		{
			enabled = true;
		}

		public void Disable()
		{
			enabled = false;
			// Clearing state here means re-enabling starts with no mode, action or pending click.
			toggleableAction = ToggleableAction.Default;
			cameraAction = CameraControlAction.None;
			clickedOnRect = false;
		}

		CameraControlAction ICameraControls.action => cameraAction;
		Vector2 ICameraControls.moveDelta => cameraMoveDelta;
		enum ToggleableAction
		{
			Default,
			RotateCamera,
			ZoomCamera,
			PanCamera,
		}
	}
}
