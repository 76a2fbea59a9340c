/*
 * Turns mouse and keyboard input over a 2D image view into calls on a viewer component, working
 * through an orthographic camera. While the pointer is inside the view, Update maps the cursor to
 * integer cell coordinates in the image target's local space and steps slices with the scroll
 * wheel. It then acts according to the interaction type: drag-pan, zoom, label picking, smart
 * selection, brush or eraser. Number keys set the brush size through the slider, and left Ctrl
 * with Z or Y undoes or redoes. Nothing runs until OnPointerEnter is called.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Oblevan
{
    public class DicomImageInteractions : MonoBehaviour
    {
        [SerializeField]
        private Camera dicomCamera;
        [SerializeField]
        private Transform dicomImageTargetTransform;
        [SerializeField]
        private Slider brushSizeSlider;

        private IDicomImageViewer diViewer;

        /// <summary>
        /// Kept in step with brushSizeSlider through its listener. The slider value is truncated,
        /// so 2.7 becomes 2.
        /// </summary>
        private int brushSize = 1;
        public float dragSpeed = 100;
        private Vector3 mouseDownPoint;
        private InteractionType interactionType = InteractionType.Move;
        private bool mousePressedInView = false;
        private bool ctrlPressed = false;
        private bool shiftPressed = false;
        private bool dragging = false;
        private bool drawing = false;
        private float lastTransparencyValue = 0f;

        KeyCode[] brushSizeKeys = new KeyCode[]{ KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5,
            KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9};

        private bool mouseInView = false;
        public float maxZoom = 500;

        public void SetInteractionType(InteractionType interactionType)
        {
            this.interactionType = interactionType;
        }

        void Start()
        {
            // Needs a DicomImageViewer on the same object and an assigned brushSizeSlider, whose
            // current value seeds brushSize.
            diViewer = GetComponent<DicomImageViewer>();
            brushSize = (int)brushSizeSlider.value;
            brushSizeSlider.onValueChanged.AddListener(delegate (float value)
            {
                brushSize = (int)value;
            });
        }



        private void Update()
        {
            if (!mouseInView)
                return;

            diViewer.ViewEntered();

            // modifiable
            float mouseMovementMultiplier = 1f;
            // Projects the cursor onto the image plane's z, converts it into the target's local
            // space, then floors it. For example, local (12.7, -0.3) becomes cell (12, -1).
            Vector3 zoom = dicomCamera.ScreenToWorldPoint(Input.mousePosition);
            zoom.z = dicomImageTargetTransform.position.z;
            zoom = dicomImageTargetTransform.InverseTransformPoint(zoom);
            int x = Mathf.FloorToInt(zoom.x * mouseMovementMultiplier);
            int y = Mathf.FloorToInt(zoom.y * mouseMovementMultiplier);

            // This is true only on the frame a left or right button goes down, so the click-based
            // tools act once per press unless drawing is already set.
            mousePressedInView = Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1);

            ctrlPressed = Input.GetKey(KeyCode.LeftControl);
            shiftPressed = Input.GetKey(KeyCode.LeftShift);

            float zoomSpeed = Input.GetAxis("Mouse ScrollWheel");
            // Any scroll amount moves exactly one slice per frame: up when positive, down when
            // negative.
            if (zoomSpeed > 0f)
            {
                diViewer.ChangeDicomSlice(1);
            }
            else if (zoomSpeed < 0f)
            {
                diViewer.ChangeDicomSlice(-1);
            }

            // A release clears the stroke and drag state and notifies the viewer before the mode
            // handling below runs.
            if (Input.GetMouseButtonUp(0) || Input.GetMouseButtonUp(1))
            {
                drawing = false;
                dragging = false;
                diViewer.MouseButtonUp();
            }

            if (interactionType == InteractionType.Move)
            {
                // The first held frame only sets dragging. From the next frame on, the camera
                // moves opposite to the mouse axes so the image follows the cursor.
                if (Input.GetMouseButton(0))
                {
                    if (!dragging)
                    {
                        dragging = true;
                        mouseDownPoint = dicomCamera.ScreenToWorldPoint(Input.mousePosition);
                    }
                    else
                    {
                        moveImagePositionDragging(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
                    }
                }

                diViewer.MouseHover(x, y, brushSize);
            }
            else if (interactionType == InteractionType.LabelPicker)
            {
                if (Input.GetMouseButton(0))
                {
                    if (mousePressedInView || drawing)
                        diViewer.LabelPicked(x, y);
                }

                diViewer.MouseHover(x, y, brushSize);
            }
            else if (interactionType == InteractionType.Zoom)
            {
                // drawing is set only by brush and eraser strokes, so a zoom step normally happens
                // once per click.
                if (Input.GetMouseButton(0) && (mousePressedInView || drawing))
                {
                    // ZOOM IN
                    Vector3 newZ = dicomCamera.ScreenToWorldPoint(Input.mousePosition);
                    // Moves the camera 10% of the way toward the cursor while the view shrinks by
                    // 10%, keeping the point under the cursor in place. For example, a camera at x
                    // 0 with the cursor at x 10 gives 10 + (0 - 10) * 0.9 = 1.
                    Vector3 val = dicomCamera.transform.localPosition - newZ;
                    Vector3 newPosition = newZ + val * .9f;
                    dicomCamera.orthographicSize *= .9f;
                    SetImagePosition(newPosition.x, newPosition.y);
                }
                else if (Input.GetMouseButton(1) && (mousePressedInView || drawing))
                {
                    // ZOOM OUT
                    Vector3 newZ = dicomCamera.ScreenToWorldPoint(Input.mousePosition);
                    // The same example gives 10 + (0 - 10) * 1.1 = -1, with the view 10% larger.
                    Vector3 val = dicomCamera.transform.localPosition - newZ;
                    Vector3 newPosition = newZ + val * 1.1f;
                    dicomCamera.orthographicSize *= 1.1f;
                    SetImagePosition(newPosition.x, newPosition.y);
                }

                diViewer.MouseHover(x, y, brushSize);
            }
            else if (interactionType == InteractionType.SmartTool)
            {
                if (Input.GetMouseButton(0))
                {
                    if (mousePressedInView || drawing)
                        diViewer.SegmentPointSelected(x, y, brushSize);
                }

                diViewer.MouseHover(x, y, brushSize);
            }
            else if (interactionType == InteractionType.Brush)
            {
                if (Input.GetMouseButton(0))
                {
                    if (mousePressedInView || drawing)
                    {
                        // Setting drawing keeps painting on later frames while the button stays
                        // held, after the press frame has passed.
                        drawing = true;
                        diViewer.PointSelected(x, y, brushSize, false);
                    }
                }

                diViewer.MouseHover(x, y, brushSize);
            }
            else if (interactionType == InteractionType.Eraser)
            {
                if (Input.GetMouseButton(0))
                {
                    if (mousePressedInView || drawing)
                    {
                        drawing = true;
                        // Same stroke handling as Brush, with true as the last argument for
                        // erasing.
                        diViewer.PointSelected(x, y, brushSize, true);
                    }
                }

                diViewer.MouseHover(x, y, brushSize);
            }

            for (int i = 0; i < brushSizeKeys.Length; i++)
            {
                if (Input.GetKeyDown(brushSizeKeys[i]))
                {
                    // Setting the slider's value triggers its listener, which updates brushSize;
                    // key 1 gives size 1 and key 9 gives size 9.
                    brushSizeSlider.value = i + 1;
                }
            }

            if (ctrlPressed)
            {
                if (Input.GetKeyDown(KeyCode.Z))
                {
                    diViewer.UndoAction();
                }

                if (Input.GetKeyDown(KeyCode.Y))
                {
                    diViewer.RedoAction();
                }
            }
        }

        public void OnPointerEnter()
        {
            mouseInView = true;
        }

        /// <summary>
        /// Leaving the view ends any drag or stroke, so neither resumes when the pointer re-enters.
        /// </summary>
        public void OnPointerExit()
        {
            dragging = false;
            drawing = false;
            diViewer.ViewExited();
            mouseInView = false;
        }

        /// <summary>
        /// The mouse axis values are negated and scaled by dragSpeed and frame time. For example, a
        /// Mouse X of 0.5 with dragSpeed 100 at 0.02 s moves the camera by -1 along x.
        /// </summary>
        private void moveImagePositionDragging(float xMovement, float yMovement)
        {
            xMovement *= -dragSpeed;
            yMovement *= -dragSpeed;

            Vector3 move = new Vector3(
            xMovement * Time.deltaTime,
            yMovement * Time.deltaTime,
            0f);
            dicomCamera.transform.localPosition += move;
        }

        private void SetImagePosition(float xPosition, float yPosition)
        {
            dicomCamera.transform.localPosition = new Vector3(xPosition, yPosition, 0f);
        }
    }
}
