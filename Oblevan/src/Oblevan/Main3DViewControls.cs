/*
 * Turns mouse, keyboard and button input over a screen rectangle into per-frame camera and
 * slice-plane commands, which other components read through ICameraControls and
 * ISlicePlaneControls. Each frame, Update clears the last frame's actions and stops early if the
 * pointer is over a UI element or outside the view rect. Otherwise it measures the mouse offset
 * from an anchor point and picks actions from the toggled mode or from held shortcut keys. Button
 * listeners added in Start change that mode, flip or reorient the plane, and raise events.
 * SetViewRect must be called first, because the default zero-size rect contains no point.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Oblevan
{
	public class Main3DViewControls : MonoBehaviour, ICameraControls, ISlicePlaneControls
	{
		/// <summary>
		/// Mode chosen through the buttons; in Default, held keys and the scroll wheel decide the
		/// action instead.
		/// </summary>
		private enum ToggleableAction
		{
			Default,
			RotateCamera,
			ZoomCamera,
			PanCamera,
			MoveSlicePlane,
			RotateSlicePlane,
			RotateSlicePlaneSideways,
			RotateSlicePlaneFwdBwd,
		}

		#region inspector
		[Header("Camera Controls")]
		[SerializeField] private Button zoomCameraButton;
		[SerializeField] private Button panCameraButton;

		[Header("Slice Plane Controls")]
		[SerializeField] private Button moveSlicePlaneButton;
		[SerializeField] private Button orientSlicePlaneToAxialButton;
		[SerializeField] private Button orientSlicePlaneToCoronalButton;
		[SerializeField] private Button orientSlicePlaneToSagittalButton;
		[SerializeField] private Button flipSlicePlaneButton;
		[SerializeField] private Button rotateSidewaysButton;
		[SerializeField] private Button rotateForwardsBackwardsButton;

		[Header("Cursors")]
		[SerializeField] private Texture2D zoomCameraCursorImage;
		[SerializeField] private Texture2D panCameraCursorImage;
		[SerializeField] private Texture2D moveSlicePlaneCursorImage;
		[SerializeField] private Texture2D rotateSlicePlaneSidewaysImage;
		[SerializeField] private Texture2D rotateSlicePlaneFwdBwdImage;

		[SerializeField] private Button angleMeasurementButton;
		#endregion

		private const KeyCode resetKey = KeyCode.R;
		/// <summary>
		/// Mouse2 is the middle button, so holding it works the same as holding Shift.
		/// </summary>
		private readonly KeyCode[] slicePlaneMoveKeys = new KeyCode[] { KeyCode.LeftShift, KeyCode.RightShift, KeyCode.Mouse2 };
		private readonly KeyCode[] slicePlaneTiltKeys = new KeyCode[] { KeyCode.LeftControl, KeyCode.RightControl };
		/// <summary>
		/// Alt only chooses which component of the rotate delta gets the value; it is not a mode on
		/// its own.
		/// </summary>
		private readonly KeyCode[] slicePlaneTiltAltKeys = new KeyCode[] { KeyCode.LeftAlt, KeyCode.RightAlt };
		/// <summary>
		/// Set by a mouse press inside the view and cleared on release, so drags that begin
		/// elsewhere produce no camera or plane action.
		/// </summary>
		private bool clickedOnRect;
		private ToggleableAction toggleableAction = ToggleableAction.Default;

		// Camera Controls
		private CameraControlAction cameraAction = CameraControlAction.None;
		private Vector2 cameraMoveDelta = Vector2.zero;
		/// <summary>
		/// Anchor for every drag delta; it is reset on each mouse press and on each modifier press
		/// or release, so switching shortcut mid-drag starts from zero instead of jumping.
		/// </summary>
		private Vector2 mouseDownPosition = Vector2.zero;
		#region inspector
		[SerializeField] private Vector2 cameraMoveSensitivity = Vector2.one;
		[SerializeField] private Vector2 cameraZoomSensitivity = Vector2.one;
		#endregion
		CameraControlAction ICameraControls.action => cameraAction;
		Vector2 ICameraControls.moveDelta => cameraMoveDelta;
		public event Action ResetCamera;

		// Slice Plane Controls
		private float slicePlaneMoveDelta = 0f;
		private Vector2 slicePlaneRotateDelta = new Vector2();
		private SlicePlaneControlAction slicePlaneAction = SlicePlaneControlAction.None;
		#region inspector
		[SerializeField] private float slicePlaneMoveSensitivity = 1f;
		[SerializeField] private float slicePlaneRotateSensitivity = 0.2f;
		#endregion
		private SlicePlaneOrientation slicePlaneOrientation = SlicePlaneOrientation.Axial_Up;
		private bool slicePlaneSagittalIsFlipped = false;
		private bool slicePlaneAxialIsFlipped = false;
		private bool slicePlaneCoronalIsFlipped = false;
		float ISlicePlaneControls.moveDelta => slicePlaneMoveDelta;
		Vector2 ISlicePlaneControls.rotateDelta => slicePlaneRotateDelta;
		SlicePlaneControlAction ISlicePlaneControls.action => slicePlaneAction;
		SlicePlaneOrientation ISlicePlaneControls.orientation => slicePlaneOrientation;
		public event Action OnOrientSlicePlane;
		public event Action OnResetSlicePlane;
		public event Action OnResetSlicePlaneRotation;

		private bool useSlicePlaneMoveShortcut;
		private bool useSlicePlaneRotateShortcut;
		private bool useZoomShortcut;
		private bool usePanShortcut;
		private const float scrollThreshold = 0.01f;

		/// <summary>
		/// Screen-space area compared against Input.mousePosition in Update.
		/// </summary>
		private Rect viewRect;

		private static void SetCursor(Texture2D texture, Vector2 offset)
		{
			Cursor.SetCursor(texture, offset, CursorMode.Auto);
		}

		public void SetViewRect(RectTransform viewTarget)
		{
			// Treats the transform position as the rect centre: with size 400x300, scale 0.5 and
			// position (500,400), the rect starts at (400,325) and is 200x150.
			var scaledRectTargetSize = Vector2.Scale(viewTarget.rect.size, viewTarget.lossyScale);
			viewRect = new Rect(viewTarget.position - (Vector3)(scaledRectTargetSize * 0.5f), scaledRectTargetSize);
		}

		private void Start()
		{
			// Camera Buttons
			panCameraButton.onClick.AddListener(() => SwitchToggleableAction(ToggleableAction.PanCamera));
			zoomCameraButton.onClick.AddListener(() => SwitchToggleableAction(ToggleableAction.ZoomCamera));

			// Slice Plane Buttons
			moveSlicePlaneButton.onClick.AddListener(() => SwitchToggleableAction(ToggleableAction.MoveSlicePlane));
			rotateSidewaysButton.onClick.AddListener(() => ToggleToggleableAction(ToggleableAction.RotateSlicePlaneSideways));
			rotateForwardsBackwardsButton.onClick.AddListener(() => ToggleToggleableAction(ToggleableAction.RotateSlicePlaneFwdBwd));
			flipSlicePlaneButton.onClick.AddListener(FlipSlicePlane);

			orientSlicePlaneToAxialButton.onClick.AddListener(() =>
			{
				SetSlicePlane(SlicePlaneOrientation.Axial_Up);
				OnOrientSlicePlane?.Invoke();
			});
			orientSlicePlaneToCoronalButton.onClick.AddListener(() =>
			{
				SetSlicePlane(SlicePlaneOrientation.Coronal_Anterior);
				OnOrientSlicePlane?.Invoke();
			});
			orientSlicePlaneToSagittalButton.onClick.AddListener(() =>
			{
				SetSlicePlane(SlicePlaneOrientation.Sagittal_Left);
				OnOrientSlicePlane?.Invoke();
			});

			// Leaves measurement mode clean by dropping any toggled mode, its cursor and any
			// pending action.
			angleMeasurementButton.onClick.AddListener(() =>
			{
				SetCursor(null, Vector2.zero);
				toggleableAction = ToggleableAction.Default;
				cameraAction = CameraControlAction.None;
				slicePlaneAction = SlicePlaneControlAction.None;
			});

			// set flip for default coronal, so 180deg flip isnt needed on first click
			slicePlaneCoronalIsFlipped = true;
		}

		/// <summary>
		/// Toggles the mode and sets a centred cursor hotspot; only the three cases below are
		/// valid, and any other value throws.
		/// </summary>
		private void SwitchToggleableAction(ToggleableAction toggleAction)
		{
			ToggleToggleableAction(toggleAction);
			switch (toggleAction)
			{
				case ToggleableAction.PanCamera:
					// Integer division gives the hotspot, so a 32x32 image gives (16,16).
					SetCursor(panCameraCursorImage, new Vector2(panCameraCursorImage.width / 2, panCameraCursorImage.height / 2));
					break;
				case ToggleableAction.ZoomCamera:
					SetCursor(zoomCameraCursorImage, new Vector2(zoomCameraCursorImage.width / 2, zoomCameraCursorImage.height / 2));
					break;
				case ToggleableAction.MoveSlicePlane:
					SetCursor(moveSlicePlaneCursorImage, new Vector2(moveSlicePlaneCursorImage.width / 2, moveSlicePlaneCursorImage.height / 2));
					break;
				default: throw new InvalidOperationException("Invalid enum case");
			}
		}

		/// <summary>
		/// Choosing the active mode a second time returns to Default and clears both actions.
		/// </summary>
		private void ToggleToggleableAction(ToggleableAction target)
		{
			if (toggleableAction == target)
			{
				toggleableAction = ToggleableAction.Default;
				cameraAction = CameraControlAction.None;
				slicePlaneAction = SlicePlaneControlAction.None;
			}
			else
			{
				toggleableAction = target;
			}
		}

		private void Update()
		{
			// if canvas button, return
			if (UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject())
			{
				if (Input.GetMouseButtonUp(0) || Input.GetMouseButtonUp(1) || Input.GetMouseButtonUp(2))
				{
					clickedOnRect = false;
				}
				return;
			}

			// Actions and deltas last one frame and are rebuilt below.
			cameraAction = CameraControlAction.None;
			cameraMoveDelta = Vector2.zero;
			slicePlaneAction = SlicePlaneControlAction.None;
			slicePlaneMoveDelta = 0;

			if (!viewRect.Contains(Input.mousePosition))
			{
				// Any key press while the pointer is outside the view leaves the toggled mode.
				if (Input.anyKeyDown)
				{
					toggleableAction = ToggleableAction.Default;
				}

				clickedOnRect = false;
				SetCursor(null, Vector2.zero);
				return;
			}

			// A right-click inside the view cancels a toggled mode and works as the pan shortcut
			// instead.
			if (Input.GetMouseButtonDown(1))
			{
				toggleableAction = ToggleableAction.Default;
			}

			useSlicePlaneMoveShortcut = slicePlaneMoveKeys.Any(Input.GetKey);
			if (slicePlaneMoveKeys.Any(Input.GetKeyDown))
			{
				mouseDownPosition = Input.mousePosition;
			}
			else if (slicePlaneMoveKeys.Any(Input.GetKeyUp))
			{
				mouseDownPosition = Input.mousePosition;
			}

			useSlicePlaneRotateShortcut = slicePlaneTiltKeys.Any(Input.GetKey);
			if (slicePlaneTiltKeys.Any(Input.GetKeyDown) || slicePlaneTiltKeys.Any(Input.GetKeyUp))
			{
				mouseDownPosition = Input.mousePosition;
			}

			usePanShortcut = Input.GetKey(KeyCode.Mouse1);
			if (Input.GetKeyDown(KeyCode.Mouse1) || Input.GetKeyUp(KeyCode.Mouse1))
			{
				mouseDownPosition = Input.mousePosition;
			}

			// cameraAction is always None here after the reset above, so only Default mode reads
			// the wheel; in other modes useZoomShortcut keeps its last value.
			if (cameraAction == CameraControlAction.None && toggleableAction == ToggleableAction.Default)
			{
				var scroll = Input.GetAxis("Mouse ScrollWheel");
				useZoomShortcut = Mathf.Abs(scroll) > scrollThreshold;
			}

			if (Input.GetMouseButtonDown(0)
				|| Input.GetMouseButtonDown(1)
				|| Input.GetMouseButtonDown(2))
			{
				mouseDownPosition = Input.mousePosition;
			}

			if (Input.GetMouseButtonDown(0)
				|| Input.GetMouseButtonDown(1)
				|| Input.GetMouseButtonDown(2))
			{
				clickedOnRect = true;
			}

			if (Input.GetMouseButtonUp(0)
				|| Input.GetMouseButtonUp(1)
				|| Input.GetMouseButtonUp(2))
			{
				clickedOnRect = false;
			}

			// Press at (100,100), pointer now at (130,90), sensitivity (1,1): delta is (30,-10),
			// which Pan turns into (-30,10).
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
				case ToggleableAction.Default:
				case ToggleableAction.RotateCamera:
					cameraAction = CameraControlAction.OrbitTumble;
					SetCursor(null, Vector2.zero);
					break;
			}
			// Toggled camera modes act only while a press that began inside the view is held.
			if (!clickedOnRect)
			{
				cameraAction = CameraControlAction.None;
			}
			if (cameraAction == CameraControlAction.Pan)
			{
				cameraMoveDelta = -cameraMoveDelta;
			}

			var delta = (Vector2)Input.mousePosition - mouseDownPosition;
			// The dot product with (1,1) is dx+dy, so (30,-10) gives 20: a move delta of 20 with
			// sensitivity 1, and a rotate of 4 with sensitivity 0.2, in y, or in x while Alt is
			// held.
			var positiveDirection = Vector2.Dot(Vector2.one, delta);
			slicePlaneMoveDelta = positiveDirection * slicePlaneMoveSensitivity;
			slicePlaneRotateDelta = slicePlaneTiltAltKeys.Any(Input.GetKey)
				? new Vector2(positiveDirection * slicePlaneRotateSensitivity, 0)
				: new Vector2(0, positiveDirection * slicePlaneRotateSensitivity);
			// In Default, the move shortcut wins over rotate, and rotate wins over wheel zoom and
			// pan; if both zoom and pan apply, pan is set last and wins. With no shortcut,
			// OrbitTumble from the switch above remains.
			switch (toggleableAction)
			{
				case ToggleableAction.Default:
					if (useSlicePlaneMoveShortcut)
					{
						cameraAction = CameraControlAction.None;
						// The jump means the shortcut still needs clickedOnRect, like the toggled
						// mode.
						goto case ToggleableAction.MoveSlicePlane; // fallthrough
					}
					if (useSlicePlaneRotateShortcut)
					{
						cameraAction = CameraControlAction.None;
						goto case ToggleableAction.RotateSlicePlane; // fallthrough
					}
					if (useZoomShortcut)
					{
						var scroll = Input.GetAxis("Mouse ScrollWheel");
						cameraMoveDelta = scroll * cameraZoomSensitivity;
						cameraAction = CameraControlAction.ScrollZoom;

						if (Mathf.Abs(scroll) <= scrollThreshold)
						{
							cameraAction = CameraControlAction.None;
						}
					}
					if (usePanShortcut)
					{
						cameraAction = CameraControlAction.Pan;
						// Negates whatever delta is current, so pan uses the inverted mouse drag,
						// as toggled pan does above.
						cameraMoveDelta = -cameraMoveDelta;
					}
					break;
				case ToggleableAction.MoveSlicePlane:
					slicePlaneAction = clickedOnRect ? SlicePlaneControlAction.Move : SlicePlaneControlAction.None;
					break;
				case ToggleableAction.RotateSlicePlane:
					slicePlaneAction = clickedOnRect ? SlicePlaneControlAction.Rotate : SlicePlaneControlAction.None;
					break;
				case ToggleableAction.RotateSlicePlaneFwdBwd:
					slicePlaneAction = clickedOnRect ? SlicePlaneControlAction.RotateFwdBwd : SlicePlaneControlAction.None;
					// These rotate cursors use a top-left hotspot and are set again every frame
					// while the mode is active.
					SetCursor(rotateSlicePlaneFwdBwdImage, Vector2.zero);
					break;
				case ToggleableAction.RotateSlicePlaneSideways:
					slicePlaneAction = clickedOnRect ? SlicePlaneControlAction.RotateSideways : SlicePlaneControlAction.None;
					SetCursor(rotateSlicePlaneSidewaysImage, Vector2.zero);
					break;
				default:
					slicePlaneAction = SlicePlaneControlAction.None;
					break;
			}

			// reset controls
			var resetPressed = Input.GetKeyDown(resetKey);
			var shiftPressed = slicePlaneMoveKeys.Any(Input.GetKey);
			var ctrlPressed = GetAnyKey(KeyCode.LeftControl, KeyCode.RightControl);
			if (resetPressed && !ctrlPressed && !shiftPressed)
			{
				ResetCamera?.Invoke();
			}
			else if (resetPressed && ctrlPressed)
			{
				OnResetSlicePlaneRotation?.Invoke();
			}
			else if (resetPressed && shiftPressed && !ctrlPressed)
			{
				OnResetSlicePlane?.Invoke();
			}
		}

		/// <summary>
		/// Flips only the current orientation's family, then works out the orientation again;
		/// setting Flip after SetSlicePlane overrides the Orient it sets. Unlike the orient
		/// buttons, it raises no OnOrientSlicePlane.
		/// </summary>
		private void FlipSlicePlane()
		{
			if (ApexPlaneOrientationHelper.IsSagittal(slicePlaneOrientation))
			{
				slicePlaneSagittalIsFlipped = !slicePlaneSagittalIsFlipped;
			}
			else if (ApexPlaneOrientationHelper.IsAxial(slicePlaneOrientation))
			{
				slicePlaneAxialIsFlipped = !slicePlaneAxialIsFlipped;
			}
			else if (ApexPlaneOrientationHelper.IsCoronal(slicePlaneOrientation))
			{
				slicePlaneCoronalIsFlipped = !slicePlaneCoronalIsFlipped;
			}
			SetSlicePlane(slicePlaneOrientation);
			slicePlaneAction = SlicePlaneControlAction.Flip;
		}

		private static bool GetAnyKey(params KeyCode[] keys) => keys.Any(Input.GetKey);

		/// <summary>
		/// Rounds the enum value down to even, then adds one if that family is flipped, so the even
		/// value is unflipped and the next odd one is flipped: 5 becomes 4, or 5 when flipped.
		/// </summary>
		private void SetSlicePlane(SlicePlaneOrientation pseudoOrientation)
		{
			slicePlaneAction = SlicePlaneControlAction.Orient;
			int x = (int)pseudoOrientation;
			x /= 2;
			x *= 2;
			if (ApexPlaneOrientationHelper.IsSagittal(pseudoOrientation) && slicePlaneSagittalIsFlipped
				|| ApexPlaneOrientationHelper.IsAxial(pseudoOrientation) && slicePlaneAxialIsFlipped
				|| ApexPlaneOrientationHelper.IsCoronal(pseudoOrientation) && slicePlaneCoronalIsFlipped)
			{
				x++;
			}
			slicePlaneOrientation = (SlicePlaneOrientation)x;
		}

		/// <summary>
		/// Raises the camera, plane and rotation resets in that order, as R, Shift+R and Ctrl+R
		/// would do one by one.
		/// </summary>
		public void ResetControls()
		{
			ResetCamera?.Invoke();
			OnResetSlicePlane?.Invoke();
			OnResetSlicePlaneRotation?.Invoke();
		}
	}
}
