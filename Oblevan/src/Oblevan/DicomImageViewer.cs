/*
 * Shows one two-dimensional cut (axial, sagittal or coronal, chosen per instance) through a signed
 * 16-bit volume and blends label-map annotations over it. SetImageData loads a volume: GetSlice
 * copies the plane into a flat buffer and sets the row, column and slice counts, and DataToTexture
 * renders that buffer through fo-dicom with the current window and level. Three same-sized
 * textures are stacked: the raw slice, a modified copy with labels, and a brush copy with cursor
 * and crosshair overlays. Each layer is rebuilt by copying the one below and painting on top.
 * Label data, cursors and undo/redo stacks live in the parent ManualCorrectionView. Static slice
 * indices let every viewer draw the other planes' crosshair lines.
 */
using Dicom.Imaging;
using Dicom;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Dicom.Imaging.Mathematics;
using UnityEngine.UI;
using TMPro;
using System.Linq;

namespace Oblevan
{
    public class DicomImageViewer : MonoBehaviour, IDicomImageViewer
    {
        /// <summary>
        /// Looked up in Awake and again in InitReferences; SetInteractionType forwards the active
        /// tool to it.
        /// </summary>
        private DicomImageInteractions dicomImageInteractions;
        /// <summary>
        /// Taken from the parent object; it owns the label map, the current label index, the
        /// cursors, the colour settings and the undo/redo stacks that this viewer reads and writes.
        /// </summary>
        private ManualCorrectionView manualCorrectionView;
        /// <summary>
        /// Decides which cursor ViewEntered sets, which overlay DrawBrush paints, and whether
        /// MouseButtonUp records an undo step.
        /// </summary>
        private InteractionType interactionType;
        /// <summary>
        /// Earlier voxel states collected during one brush or eraser stroke. MouseButtonUp pushes
        /// them as a single undo step and then clears the list.
        /// </summary>
        private List<DicomPoint> dicomPointsDrawn;
        /// <summary>
        /// Base blend factor for label overlays. With 0.8, an edge of the current label blends at
        /// 0.8 and its interior at 0.2. Other labels blend at 0.32 on edges and 0.08 inside.
        /// </summary>
        private float transparencyValue = 0.8f;

        /// <summary>
        /// The UI rectangle whose screen area becomes the camera's pixel rectangle; Update watches
        /// its hasChanged flag.
        /// </summary>
        public RectTransform ViewTarget { get; set; }
        [SerializeField]
        private CutPlane selectedPlane;
        [SerializeField]
        private Camera dicomCamera;
        [SerializeField]
        private GameObject target;
        [SerializeField]
        private TextMeshProUGUI mouseHoverText;
        [SerializeField]
        private Slider sliceSlider;
        [SerializeField]
        private RectTransform viewTarget;
        /// <summary>
        /// Camera position recorded in Awake and restored by each SetImageData, undoing any panning
        /// from the previous volume.
        /// </summary>
        private Vector3 cameraInitialPosition;
        private Vector3 cameraPosition;

        /// <summary>
        /// Slice position counted opposite to the volume: the volume index along this plane's axis
        /// is sliceCount - 1 - currentSliceIndex. With 100 slices and the slider at 30, this is 69
        /// and the volume index is 30, so the volume index always equals the slider value.
        /// </summary>
        private int currentSliceIndex = 0;

        #region Volume loading variables

        /// <summary>
        /// Flat copy of the current slice, with the row index in the outer loop, as filled by
        /// GetSlice.
        /// </summary>
        private short[] currentRawFrameData;
        /// <summary>
        /// Windowed rendering of the slice with no overlays. It is destroyed and rebuilt on each
        /// refresh, so window and level changes take effect.
        /// </summary>
        private Texture2D currentRawTexture;
        /// <summary>
        /// Raw slice plus label colours. Created once per volume and refilled by copying the raw
        /// texture, so its size must match every later raw texture.
        /// </summary>
        private Texture2D currentModifiedTexture;
        /// <summary>
        /// Modified texture plus brush, outline or crosshair pixels. This is what the sprite
        /// normally shows while hovering.
        /// </summary>
        private Texture2D currentModifiedTextureWithBrush;
        /// <summary>
        /// Rows, columns and slices of the cut, set by GetSlice from the volume dimensions for the
        /// selected plane.
        /// </summary>
        private int rowCount;
        private int colCount;
        private int sliceCount;
        private MedicalImage<short> currentImage;
        private BoxCollider2D targetCollider;
        /// <summary>
        /// Invoked by the slice slider's listener and subscribed to SliceIndexChanged in Awake.
        /// </summary>
        private Action<int> sliceIndexChanged;
        /// <summary>
        /// Slider value right after the last load. SliceIndexChanged skips notifying the other
        /// views while this is zero.
        /// </summary>
        private int initialSliceSliderValue;
        /// <summary>Possible cutting planes available for a 3D volume</summary>
        public enum CutPlane
        {
            Sagittal,
            Coronal,
            Axial
        }
        #endregion

        [HeaderAttribute("Dicom viewer options")]
        [SerializeField]
        private Slider dicomWindowSlider;
        [SerializeField]
        private Slider dicomLevelSlider;
        /// <summary>
        /// Window width and centre handed to fo-dicom in DataToTexture; the sliders truncate their
        /// float values into these.
        /// </summary>
        public int dicomWindow;
        public int dicomLevel;
        private int minHU;
        private int maxHU;

        /// <summary>
        /// Crosshair colours. A view draws each other plane's current slice as a line in that
        /// plane's colour.
        /// </summary>
        private Color axialColor = new Color(0.3647059f, 0.627451f, 0.9803922f, 1.00f);
        private Color coronalColor = new Color(0.3921569f, 1.00f, 0.4392157f, 1.00f);
        private Color sagittalColor = new Color(1.00f, 0.372549f, 0.372549f, 1.00f);
        /// <summary>
        /// Static, so all viewer instances share them. Each holds its plane's currentSliceIndex,
        /// from which the other views place their crosshair lines.
        /// </summary>
        private static int sagittalSlice = 0;
        private static int coronalSlice = 0;
        private static int axialSlice = 0;


        /// <summary>
        /// Placeholder shown after a load until the mouse moves over the image.
        /// </summary>
        private void InitializeMouseHoverText()
        {
            mouseHoverText.text = "(cor = n/a, sag = n/a, ax = n/a) HU: n/a";
        }

        private void Awake()
        {
            // ViewTarget is a property, so the inspector assigns the serialized viewTarget and it
            // is copied across here.
            ViewTarget = viewTarget;

            targetCollider = target.GetComponent<BoxCollider2D>();
            dicomImageInteractions = GetComponent<DicomImageInteractions>();
            manualCorrectionView = transform.parent.GetComponent<ManualCorrectionView>();
            // The slider value is forwarded through the delegate, so SliceIndexChanged runs on
            // every change, including changes made in code.
            sliceSlider.onValueChanged.AddListener((value) =>
            {
                sliceIndexChanged?.Invoke((int)sliceSlider.value);
            });

            sliceIndexChanged += SliceIndexChanged;
            // Both copies start equal. SetImageData later returns the camera to
            // cameraInitialPosition.
            cameraPosition = dicomCamera.transform.position;
            cameraInitialPosition = cameraPosition;
            // Places the image's parent one unit further along z than the camera, keeping it
            // inside the orthographic camera's view.
            target.transform.parent.position = new Vector3(cameraPosition.x, cameraPosition.y, cameraPosition.z + 1.0f);
        }

        private void Start()
        {
            // The stroke list is created here, so PointSelected must not run before Start.
            dicomPointsDrawn = new List<DicomPoint>();
            // Once these listeners exist, the slider assignments in SetImageMinMax also fire them,
            // and each fire re-renders the slice.
            dicomWindowSlider.onValueChanged.AddListener((value) =>
            {
                DicomWindowChanged(value);
            });

            dicomLevelSlider.onValueChanged.AddListener((value) =>
            {
                DicomLevelChanged(value);
            });
        }
        /// <summary>
        /// Sets slider ranges and starting values from the volume's intensity range. With min -1024
        /// and max 3071, the window range is 2 to 4095 and the window starts at clamp(3071) = 3071.
        /// The level range is -1024 to 3071 and the level starts at 1023.
        /// </summary>
        public void SetImageMinMax(short min, short max)
        {
            minHU = min;
            maxHU = max;
            // Ranges are set before the values, so Unity's slider does not clamp a new value into
            // an old range.
            dicomLevelSlider.minValue = minHU;
            dicomLevelSlider.maxValue = maxHU;
            dicomWindowSlider.minValue = 2;
            float maxWindowSize = (maxHU - minHU);
            dicomWindowSlider.maxValue = maxWindowSize;
            // The sum is divided as an integer before it becomes a float: (-1024 + 3071) / 2 gives
            // 1023, not 1023.5.
            float newLevel = (minHU + maxHU) / 2;
            dicomWindowSlider.value = Mathf.Clamp(maxHU, 2, maxWindowSize);
            dicomLevelSlider.value = Mathf.Clamp(newLevel, minHU, maxHU);
            // Read back from the sliders, so these fields hold the clamped values.
            dicomWindow = (int)dicomWindowSlider.value;
            dicomLevel = (int)dicomLevelSlider.value;
            // Re-renders the slice with the new window and level.
            RefreshView();
        }

        private void DicomWindowChanged(float value)
        {
            // The slider's float is truncated toward zero, so 40.9 becomes a window of 40.
            dicomWindow = (int)value;
            RefreshView();
        }

        private void DicomLevelChanged(float value)
        {
            dicomLevel = (int)value;
            RefreshView();
        }

        /// <summary>
        /// Loads a new volume. The order matters: old raw texture out, new textures and slice
        /// counts in, labels drawn, then the slider moved to match the middle slice that GetSlice
        /// picked.
        /// </summary>
        public void SetImageData(MedicalImage<short> image)
        {
            // Repeats Awake's lookups, so the references are set before anything below uses them.
            InitReferences();
            currentImage = image;

            DestroyTexture();
            // Startup mode resets currentSliceIndex to the middle, sets the slider range, creates
            // all three textures and centres the sprite.
            UpdateCurrentData(true);
            DrawAllSelectedPoints();
            // Converts the middle index back to slider terms. With 100 slices, the index is 50 and
            // the slider becomes 49. When the value changes, this fires SliceIndexChanged while
            // initialSliceSliderValue still holds its previous value.
            sliceSlider.value = sliceCount - 1 - currentSliceIndex;
            // Zero when the cut has one or two slices. SliceIndexChanged then never moves the
            // other views.
            initialSliceSliderValue = (int)sliceSlider.value;

            InitializeMouseHoverText();
            dicomCamera.transform.position = cameraInitialPosition;
        }

        private void InitReferences()
        {
            ViewTarget = viewTarget;
            targetCollider = target.GetComponent<BoxCollider2D>();
            dicomImageInteractions = GetComponent<DicomImageInteractions>();
            manualCorrectionView = transform.parent.GetComponent<ManualCorrectionView>();
        }

        /// <summary>
        /// Stores the tool locally and forwards it to the interaction component.
        /// </summary>
        public void SetInteractionType(InteractionType interactionType)
        {
            this.interactionType = interactionType;
            dicomImageInteractions.SetInteractionType(interactionType);
        }

        /// <summary>
        /// A value above zero tries one step up and other values try one step down. The slider's
        /// own range limits the result, and each change reaches SliceIndexChanged through its
        /// listener.
        /// </summary>
        public void ChangeDicomSlice(int value)
        {
            if (value > 0 && currentSliceIndex < sliceCount - 1)
            {
                sliceSlider.value += 1;
            }
            else if (sliceSlider.value > 0)
            {
                sliceSlider.value -= 1;
            }
        }

        /// <summary>
        /// Rebuilds the raw slice with the current window and level and redraws labels into the
        /// modified texture. It then may replace the labels with the plain slice.
        /// </summary>
        public void RefreshView()
        {
            DestroyTexture();
            // Non-startup mode keeps the slice index and reuses the modified textures, so only the
            // raw texture is rendered again.
            UpdateCurrentData(false);
            DrawAllSelectedPoints();
            // With no label map there is nothing to overlay. The modified texture becomes the
            // plain slice, and the smart tool falls back to Move because it needs labels.
            if (manualCorrectionView.annotationLabelMap == null)
            {
                // CopyTexture needs matching sizes and formats. This holds because both textures
                // come from the same plane of the same volume.
                Graphics.CopyTexture(currentRawTexture, currentModifiedTexture);
                SetTexture(currentModifiedTexture);
                if (interactionType == InteractionType.SmartTool)
                {
                    SetInteractionType(InteractionType.Move);
                }
            }
            // Equivalent to: segmentation hidden, or shown without the Osteotomy licence. In
            // either case the labels just drawn are overwritten by the plain slice.
            if ((manualCorrectionView.IsSegmentationToggled && !ProductManager.availableLicenses.Contains(ProductName.Osteotomy)) || !(manualCorrectionView.IsSegmentationToggled))
            {
                Graphics.CopyTexture(currentRawTexture, currentModifiedTexture);
                SetTexture(currentModifiedTexture);
            }
        }

        /// <summary>
        /// Called with startup true only from SetImageData. Later calls keep the slice position and
        /// the two modified textures.
        /// </summary>
        private void UpdateCurrentData(bool startup)
        {
            // GetSlice also sets rowCount, colCount and sliceCount, which the texture calls on the
            // next lines rely on.
            currentRawFrameData = GetSlice(currentSliceIndex, selectedPlane, startup);
            currentRawTexture = DataToTexture(currentRawFrameData, selectedPlane, rowCount, colCount);

            if (startup)
            {
                // Created from the same data so all three textures share one size, which
                // Graphics.CopyTexture requires.
                currentModifiedTexture = DataToTexture(currentRawFrameData, selectedPlane, rowCount, colCount);
                currentModifiedTextureWithBrush = DataToTexture(currentRawFrameData, selectedPlane, rowCount, colCount);

            }
            // On startup this also sizes the collider, centres the sprite and fits the camera.
            SetTexture(currentModifiedTextureWithBrush, startup);
        }

        /// <summary>
        /// toggleValue is the slider value. It updates this plane's shared static slice and tells
        /// ManualCorrectionView, using the plane name string, to move that plane in the other
        /// views.
        /// </summary>
        private void SliceIndexChanged(int toggleValue)
        {

            // Zero until a load has finished, and also for cuts with one or two slices; in those
            // cases the other views are not moved.
            if (initialSliceSliderValue != 0)
            {
                if (selectedPlane == CutPlane.Axial)
                {
                    // Stored in the same reversed form as currentSliceIndex, so the other views
                    // can turn it back into a volume index.
                    axialSlice = sliceCount - 1 - toggleValue;
                    manualCorrectionView.ChangePlanePosition(toggleValue, sliceCount, initialSliceSliderValue, "axial");
                }
                else if (selectedPlane == CutPlane.Sagittal)
                {
                    sagittalSlice = sliceCount - 1 - toggleValue;
                    manualCorrectionView.ChangePlanePosition(toggleValue, sliceCount, initialSliceSliderValue, "sagittal");
                }
                else
                {
                    coronalSlice = sliceCount - 1 - toggleValue;
                    manualCorrectionView.ChangePlanePosition(toggleValue, sliceCount, initialSliceSliderValue, "coronal");
                }
            }
            currentSliceIndex = sliceCount - 1 - toggleValue; //Inverse slider interactions
            RefreshView();
        }

        /// <summary>
        /// Painting tools hide the system cursor because DrawBrush paints the tool footprint into
        /// the image. Navigation tools show a cursor texture instead.
        /// </summary>
        public void ViewEntered()
        {
            switch (interactionType)
            {
                case InteractionType.SmartTool:
                    Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
                    Cursor.visible = false;
                    break;
                case InteractionType.Brush:
                    Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
                    Cursor.visible = false;
                    break;
                case InteractionType.Eraser:
                    Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
                    Cursor.visible = false;
                    break;
                case InteractionType.Move:
                    // Hotspot at the texture centre, so the pointer position sits in the middle of
                    // the move icon.
                    Cursor.SetCursor(manualCorrectionView.MoveCursor, new Vector2(manualCorrectionView.MoveCursor.width / 2, manualCorrectionView.MoveCursor.height / 2), CursorMode.Auto);
                    Cursor.visible = true;
                    break;
                case InteractionType.LabelPicker:
                    // Unity measures the hotspot from the top-left, so (0, height) puts the pick
                    // point at the icon's bottom-left corner.
                    Cursor.SetCursor(manualCorrectionView.LabelCursor, new Vector2(0, manualCorrectionView.LabelCursor.height), CursorMode.Auto);
                    Cursor.visible = true;
                    break;
                case InteractionType.Zoom:
                    Cursor.SetCursor(manualCorrectionView.ZoomCursor, new Vector2(manualCorrectionView.ZoomCursor.width / 2, manualCorrectionView.ZoomCursor.height / 2), CursorMode.Auto);
                    Cursor.visible = true;
                    break;
                default:
                    Debug.LogWarning("Unimplemented interactionType");
                    break;
            }

        }

        public void ViewExited()
        {
            // Restores the default visible cursor, which ViewEntered may have hidden or replaced.
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
            Cursor.visible = true;
            manualCorrectionView.ResetAllViews();
        }

        public void ResetView()
        {
            // Shows the modified texture, which drops any brush or crosshair pixels that are only
            // in the brush texture.
            SetTexture(currentModifiedTexture);
        }

        /// <summary>
        /// Paints the current label onto each brush voxel. A voxel's old state goes into the stroke
        /// list only when it differs from the new label. A voxel painted twice in one stroke
        /// therefore keeps its original value for undo.
        /// </summary>
        private void AddSelectedDicomPoint(IntVector3[] points)
        {
            List<DicomPoint> added = new List<DicomPoint>();

            for (int i = 0; i < points.Length; i++)
            {
                DicomPoint currentPoint = manualCorrectionView.annotationLabelMap.GetPoint(points[i].x, points[i].y, points[i].z);
                if (currentPoint.value != manualCorrectionView.currentLabelMapIndex)
                {
                    dicomPointsDrawn.Add(currentPoint);
                }
                DicomPoint newDicomPoint = new DicomPoint(points[i].x, points[i].y, points[i].z, manualCorrectionView.currentLabelMapIndex);
                manualCorrectionView.annotationLabelMap.AddPoint(newDicomPoint);
                added.Add(newDicomPoint);
            }
            // Painting with label 0 clears voxels. That needs a full redraw, as removal does,
            // instead of the incremental recolouring.
            if (manualCorrectionView.currentLabelMapIndex != 0)
            {
                VisualizeAddedPoints(added);
            }
            else
            {
                VisualizeRemovedPoints(added);
            }
        }

        /// <summary>
        /// Clears each brush voxel to 0. Voxels that already held a label are recorded first, so
        /// the stroke can be undone.
        /// </summary>
        private void RemoveSelectedDicomPoint(IntVector3[] points)
        {
            List<DicomPoint> eraser = new List<DicomPoint>();

            for (int i = 0; i < points.Length; i++)
            {
                DicomPoint currentPoint = manualCorrectionView.annotationLabelMap.GetPoint(points[i].x, points[i].y, points[i].z);
                if (currentPoint.value != 0)
                {
                    dicomPointsDrawn.Add(currentPoint);
                }
                DicomPoint emptyDicomPoint = new DicomPoint(points[i].x, points[i].y, points[i].z, 0);
                manualCorrectionView.annotationLabelMap.RemovePoint(emptyDicomPoint);
                eraser.Add(emptyDicomPoint);
            }
            // A full redraw, because clearing reveals raw pixels and changes which neighbouring
            // voxels count as edges.
            VisualizeRemovedPoints(eraser);
        }

        /// <summary>
        /// Maps a view pixel (x = column, y = row) to a volume index. The view row is flipped, and
        /// the slice axis uses the reversed index. Axial example: rowCount 512, sliceCount 300,
        /// currentSliceIndex 150, and pixel (10, 0) becomes (511, 10, 149).
        /// </summary>
        private IntVector3 GetDicomSpacePoint(int x, int y)
        {
            switch (selectedPlane)
            {
                case CutPlane.Axial:
                    return new IntVector3(rowCount - 1 - y, x, sliceCount - 1 - currentSliceIndex);

                case CutPlane.Sagittal:
                    return new IntVector3(rowCount - 1 - y, sliceCount - 1 - currentSliceIndex, x);

                case CutPlane.Coronal:
                    return new IntVector3(sliceCount - 1 - currentSliceIndex, rowCount - 1 - y, x);

                default:
                    Debug.LogWarning("GetDicomSpacePoint failed");
                    return new IntVector3();
            }
        }

        /// <summary>
        /// Inverse of GetDicomSpacePoint for x and y: a voxel becomes the texture pixel that shows
        /// it. Callers use only x and y, so the third component does not affect where anything is
        /// drawn.
        /// </summary>
        private IntVector3 GetViewPoint(DicomPoint dp)
        {
            switch (selectedPlane)
            {
                case CutPlane.Axial:
                    return new IntVector3(dp.y, rowCount - 1 - dp.x, dp.z);
                case CutPlane.Sagittal:
                    return new IntVector3(dp.z, rowCount - 1 - dp.x, dp.y);
                case CutPlane.Coronal:
                    return new IntVector3(dp.z, rowCount - 1 - dp.y, colCount - 1 - dp.x);
                default: Debug.LogWarning("GetViewPoint failed");
                    return new IntVector3();
            }
        }

        /// <summary>
        /// Reports the hovered voxel and its intensity, draws the tool footprint, and lets the
        /// other views show where the pointer is. Any exception from the lookups or drawing is
        /// logged, and hovering continues.
        /// </summary>
        public void MouseHover(int x, int y, int brushSize)
        {
            // Bounds are checked in view pixels: x against the column count and y against the row
            // count.
            if (x >= 0 && x < colCount && y >= 0 && y < rowCount)
            {
                try
                {
                    IntVector3 dp = GetDicomSpacePoint(x, y);
                    if (manualCorrectionView.annotationLabelMap != null)
                    {
                        // Looks up the label value at the voxel and shows that label's name before
                        // the coordinates.
                        string ln = manualCorrectionView.annotationLabelMap.GetLabelNameWithIndex(manualCorrectionView.annotationLabelMap.GetPoint(dp).value);
                        mouseHoverText.text = ln + " (cor = " + dp.x + ", sag = " + dp.y + ", ax = " + dp.z + ") HU: " + currentImage.Data3d[dp.x, dp.y, dp.z];
                        DrawBrush(dp, brushSize);
                    }
                    else
                    {
                        mouseHoverText.text = " (cor = " + dp.x + ", sag = " + dp.y + ", ax = " + dp.z + ") HU: " + currentImage.Data3d[dp.x, dp.y, dp.z];
                        DrawBrush(dp, brushSize);
                    }
                    // Equivalent to: a label map exists, or the tool is Move or Zoom.
                    if ((interactionType != InteractionType.Move && manualCorrectionView.annotationLabelMap != null) || (interactionType == InteractionType.Move || interactionType == InteractionType.Zoom))
                    {
                        manualCorrectionView.VisualizeCurrentPlane(currentSliceIndex, selectedPlane, dp, brushSize);
                    }
                }
                catch (Exception e)
                {
                    Debug.Log("error: " + e);
                }
            }
            else
            {
                mouseHoverText.text = "Out of bounds";
            }
        }

        public void UndoAction()
        {
            manualCorrectionView.UndoAction();
        }

        public void RedoAction()
        {
            manualCorrectionView.RedoAction();
        }

        /// <summary>
        /// Resets this view's brush layer and then overlays the hovered voxel's outline from
        /// another plane, plus crosshair lines for the other planes' slices.
        /// </summary>
        public void VisualizeActivePlane(int sliceSelected, CutPlane targetPlane, IntVector3 dp, int brushSize)
        {
            // Navigation tools draw no brush here, so the brush layer is always reset. Painting
            // tools reset it only when the pointer is in another view; the hovered view keeps the
            // footprint DrawBrush just painted.
            if (interactionType == InteractionType.Move || interactionType == InteractionType.Zoom || interactionType == InteractionType.LabelPicker)
            {
                Graphics.CopyTexture(currentModifiedTexture, currentModifiedTextureWithBrush);
                SetTexture(currentModifiedTextureWithBrush);
            }
            else
            {
                if (targetPlane != selectedPlane)
                {
                    Graphics.CopyTexture(currentModifiedTexture, currentModifiedTextureWithBrush);
                    SetTexture(currentModifiedTextureWithBrush);

                }
            }
            IntVector3 viewPoint = new IntVector3(0, 0, 0);
            Color cursorColor = Color.white;

            switch (selectedPlane)
            {
                case CutPlane.Axial:
                    // Refreshes this plane's shared slice from the slider, using the same reversed
                    // form as SliceIndexChanged.
                    axialSlice = sliceCount - 1 - (int)sliceSlider.value;
                    // Pins the coordinate along this view's own axis. GetViewPoint does not use
                    // that axis for x or y, so only the two in-plane coordinates decide where the
                    // outline lands.
                    dp = new IntVector3(dp.x, dp.y, currentSliceIndex);
                    break;
                case CutPlane.Sagittal:
                    sagittalSlice = sliceCount - 1 - (int)sliceSlider.value;
                    dp = new IntVector3(dp.x, currentSliceIndex, dp.z);
                    break;
                case CutPlane.Coronal:
                    coronalSlice = sliceCount - 1 - (int)sliceSlider.value;
                    dp = new IntVector3(currentSliceIndex, dp.y, dp.z);
                    break;
                default:
                    Debug.LogWarning("GetDicomSpacePoint failed");
                    return;
            }
            if (targetPlane != selectedPlane)
            {
                // Outline around the voxel hovered in the other view, projected onto this view's
                // two axes.
                IntVector3[] dpArray = GetSmartToolBorders(dp, brushSize);
                for (int i = 0; i < dpArray.Length; i++)
                {
                    viewPoint = GetViewPoint(new DicomPoint(dpArray[i].x, dpArray[i].y, dpArray[i].z, 0));
                    SetModifiedPixel(viewPoint, cursorColor);
                }
            }

            switch (selectedPlane)
            {
                case CutPlane.Axial:

                    for (int r = 0; r < rowCount; r++)
                    {
                        // Turns the sagittal view's reversed index back into a volume column,
                        // giving one vertical line. With 512 columns and the sagittal slider at
                        // 100, sagittalSlice is 411, so the line sits at column 100.
                        viewPoint = GetViewPoint(new DicomPoint(r, colCount - 1 - sagittalSlice, currentSliceIndex, 0));
                        SetModifiedPixel(viewPoint, sagittalColor);
                    }

                    for (int c = 0; c < colCount; c++)
                    {
                        viewPoint = GetViewPoint(new DicomPoint(rowCount - 1 - coronalSlice, c, currentSliceIndex, 0));
                        SetModifiedPixel(viewPoint, coronalColor);
                    }
                    break;
                case CutPlane.Sagittal:
                    for (int r = 0; r < rowCount; r++)
                    {
                        // The axial slice is converted through the volume's third dimension, since
                        // that is the axial plane's slice axis.
                        viewPoint = GetViewPoint(new DicomPoint(r, currentSliceIndex, currentImage.Data3d.GetLength(2) - 1 - axialSlice, 0));
                        SetModifiedPixel(viewPoint, axialColor);
                    }
                    for (int c = 0; c < sliceCount; c++)
                    {
                        viewPoint = GetViewPoint(new DicomPoint(rowCount - 1 - coronalSlice, currentSliceIndex, c, 0));
                        SetModifiedPixel(viewPoint, coronalColor);
                    }
                    break;
                case CutPlane.Coronal:

                    for (int r = 0; r < sliceCount; r++)
                    {
                        viewPoint = GetViewPoint(new DicomPoint(currentSliceIndex, r, currentImage.Data3d.GetLength(2) - 1 - axialSlice, 0));
                        SetModifiedPixel(viewPoint, axialColor);
                    }
                    for (int c = 0; c < colCount; c++)
                    {
                        viewPoint = GetViewPoint(new DicomPoint(currentSliceIndex, currentImage.Data3d.GetLength(1) - 1 - sagittalSlice, c, 0));
                        SetModifiedPixel(viewPoint, sagittalColor);
                    }

                    break;
                default:
                    Debug.LogWarning("GetDicomSpacePoint failed");
                    return;
            }

            // SetPixel changes reach the displayed sprite only after Apply uploads them.
            currentModifiedTextureWithBrush.Apply();

        }

        /// <summary>
        /// Blends 50/50 with the modified texture, not the brush texture, so drawing the same pixel
        /// again does not build up. A grey of 0.4 under white gives 0.7 each time.
        /// </summary>
        private void SetModifiedPixel(IntVector3 viewPoint, Color cursorColor)
        {
            Color lerpedColor = Color.Lerp(currentModifiedTexture.GetPixel(viewPoint.x, viewPoint.y), cursorColor, 0.5f);
            currentModifiedTextureWithBrush.SetPixel(viewPoint.x, viewPoint.y, lerpedColor);
        }

        /// <summary>
        /// Brush or eraser click. It does nothing without a label map, and turns the pixel into a
        /// voxel that anchors the brush footprint.
        /// </summary>
        public void PointSelected(int x, int y, int brushSize, bool erasing)
        {
            if (manualCorrectionView.annotationLabelMap == null)
            {
                return;
            }
            if (x >= 0 && x < colCount && y >= 0 && y < rowCount)
            {
                IntVector3 dp = GetDicomSpacePoint(x, y);
                // The footprint starts at the clicked voxel and extends from it, so the click is
                // its corner, not its centre.
                IntVector3[] pointArray = GetBrushArea(dp, brushSize);
                if (erasing)
                {
                    RemoveSelectedDicomPoint(pointArray);
                }
                else
                {
                    AddSelectedDicomPoint(pointArray);
                }
            }
            else
            {
                Debug.LogWarning("Out of bounds." + x + " " + y);
            }
        }

        /// <summary>
        /// Sets the active label to the value stored at the clicked voxel. Unlike PointSelected, it
        /// has no bounds check.
        /// </summary>
        public void LabelPicked(int x, int y)
        {
            manualCorrectionView.ChangeSelectedLabel(manualCorrectionView.annotationLabelMap.GetPoint(GetDicomSpacePoint(x, y)).value);
        }

        /// <summary>
        /// Lists the voxels of a brushSize by brushSize footprint from sp. Sizes up to 3 fill the
        /// whole square. Sizes 4 to 6 cut one cell from each corner: size 5 gives 3+5+5+5+3 = 21
        /// voxels. Sizes 7 and up cut three per corner: size 7 gives 3+5+7+7+7+5+3 = 37.
        /// </summary>
        private IntVector3[] GetBrushArea(IntVector3 sp, int brushSize)
        {
            // The array is sized for a full square. The rounded shapes fill fewer entries, so it is
            // cut to the filled ones before it is returned.
            IntVector3[] ret = new IntVector3[brushSize * brushSize];
            int count = 0;
            int round = 0;
            // Size 0 or a negative size allocates no rows, leaves count at 0 and returns an empty
            // array.
            if (brushSize > 3 && brushSize < 7)
            {
                for (int row = 0; row < brushSize; row++)
                {
                    round = 0;
                    if (row == 0 || row == brushSize - 1)
                    {
                        // Skipping the first and last cells of the top and bottom rows removes the
                        // four corner cells.
                        round = 1;
                    }
                    for (int col = round; col < brushSize - round; count++, col++)
                    {
                        switch (selectedPlane)
                        {
                            case CutPlane.Sagittal:
                                // Columns run along x and rows along z, both counted upward from
                                // sp.
                                ret[count] = new IntVector3(sp.x + col, sp.y, sp.z + row);
                                break;
                            case CutPlane.Coronal:
                                ret[count] = new IntVector3(sp.x, sp.y + row, sp.z + col);
                                break;
                            case CutPlane.Axial:
                                // In the axial plane, rows step toward lower y, unlike the other
                                // two planes.
                                ret[count] = new IntVector3(sp.x + col, sp.y - row, sp.z);
                                break;
                        }
                    }
                }
            }
            else if (brushSize > 6)
            {
                for (int row = 0; row < brushSize; row++)
                {
                    round = 0;
                    if (row == 0 || row == brushSize - 1)
                    {
                        // The two outer rows lose two cells at each end and the next rows lose
                        // one, giving a rounder outline.
                        round = 2;
                    }
                    if (row == 1 || row == brushSize - 2)
                    {
                        round = 1;
                    }
                    for (int col = round; col < brushSize - round; count++, col++)
                    {
                        switch (selectedPlane)
                        {
                            case CutPlane.Sagittal:
                                ret[count] = new IntVector3(sp.x + col, sp.y, sp.z + row);
                                break;
                            case CutPlane.Coronal:
                                ret[count] = new IntVector3(sp.x, sp.y + row, sp.z + col);
                                break;
                            case CutPlane.Axial:
                                ret[count] = new IntVector3(sp.x + col, sp.y - row, sp.z);
                                break;
                        }
                    }
                }
            }
            else
            {
                for (int row = 0; row < brushSize; row++)
                {
                    for (int col = 0; col < brushSize; count++, col++)
                    {
                        switch (selectedPlane)
                        {
                            case CutPlane.Sagittal:
                                ret[count] = new IntVector3(sp.x + col, sp.y, sp.z + row);
                                break;
                            case CutPlane.Coronal:
                                ret[count] = new IntVector3(sp.x, sp.y + row, sp.z + col);
                                break;
                            case CutPlane.Axial:
                                ret[count] = new IntVector3(sp.x + col, sp.y - row, sp.z);
                                break;
                        }
                    }
                }
            }
            // Cuts the array to the cells actually filled, as counted by count.
            Array.Resize(ref ret, count);
            return ret;
        }

        /// <summary>
        /// Returns sp itself plus a square outline around it in the view's two axes. For brushSize
        /// 5, the offset is (int)2.5 + 1 = 3 and max is 6. The outline then runs from sp - 3 to sp
        /// + 3, a 7 by 7 ring of 27 points including sp.
        /// </summary>
        private IntVector3[] GetSmartToolBorders(IntVector3 sp, int brushSize)
        {
            List<IntVector3> ret = new List<IntVector3>();
            int count = 0;
            int round = 0;
            ret.Add(sp);

            switch (selectedPlane)
            {
                case CutPlane.Sagittal:
                    // Moves sp to the outline's lower corner on both in-plane axes; the axis
                    // across the plane stays unchanged.
                    sp = new IntVector3(sp.x - ((int)(brushSize * 0.5f) + 1), sp.y, sp.z - ((int)(brushSize * 0.5f) + 1));
                    break;
                case CutPlane.Coronal:
                    sp = new IntVector3(sp.x, sp.y - ((int)(brushSize * 0.5f) + 1), sp.z - ((int)(brushSize * 0.5f) + 1));
                    break;
                case CutPlane.Axial:
                    sp = new IntVector3(sp.x - ((int)(brushSize * 0.5f) + 1), sp.y - ((int)(brushSize * 0.5f) + 1), sp.z);
                    break;
            }

            int max = brushSize + 1;
            // Draws the two edges parallel to the column axis, including both corners of each
            // edge.
            for (int col = round; col <= max; count++, col++)
            {
                switch (selectedPlane)
                {

                    case CutPlane.Sagittal:
                        ret.Add(new IntVector3(sp.x + col, sp.y, sp.z));
                        ret.Add(new IntVector3(sp.x + col, sp.y, sp.z + max));
                        break;
                    case CutPlane.Coronal:
                        ret.Add(new IntVector3(sp.x, sp.y, sp.z + col));
                        ret.Add(new IntVector3(sp.x, sp.y + max, sp.z + col));
                        break;
                    case CutPlane.Axial:
                        ret.Add(new IntVector3(sp.x + col, sp.y, sp.z));
                        ret.Add(new IntVector3(sp.x + col, sp.y + max, sp.z));
                        break;
                }
            }

            // Draws the two remaining edges from row 1. The two far corners are added a second
            // time, which does not change the drawing because each pixel is blended from the
            // unchanged base.
            for (int row = 1 + round; row <= max; count++, row++)
            {
                switch (selectedPlane)
                {
                    case CutPlane.Sagittal:
                        ret.Add(new IntVector3(sp.x, sp.y, sp.z + row));
                        ret.Add(new IntVector3(sp.x + max, sp.y, sp.z + row));
                        break;
                    case CutPlane.Coronal:
                        ret.Add(new IntVector3(sp.x, sp.y + row, sp.z));
                        ret.Add(new IntVector3(sp.x, sp.y + row, sp.z + max));
                        break;
                    case CutPlane.Axial:
                        ret.Add(new IntVector3(sp.x, sp.y + row, sp.z));
                        ret.Add(new IntVector3(sp.x + max, sp.y + row, sp.z));
                        break;
                }
            }

            return ret.ToArray();
        }

        /// <summary>
        /// Follows layout changes: the camera viewport is reset whenever the target rectangle moves
        /// or resizes.
        /// </summary>
        private void Update()
        {
            if (ViewTarget.hasChanged)
            {
                // Cleared first, so the flag reports only changes made after this frame.
                ViewTarget.hasChanged = false;
                SetRenderingRectangle(ViewTarget);
            }
        }

        /// <summary>
        /// Shows a texture through a new sprite with its pivot at the bottom-left and one pixel per
        /// world unit. On startup it also centres the sprite, sizes its collider and fits the
        /// camera.
        /// </summary>
        private void SetTexture(Texture2D texture, bool startup = false)
        {
            Sprite newSprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.0f, 0.0f), 1);
            target.GetComponent<SpriteRenderer>().sprite = newSprite;

            if (startup)
            {
                // The integer half-size times the aspect scale that DataToTexture set. With width
                // 512 and scale 1.5, this gives 384.
                var halfWidth = texture.width / 2 * target.transform.localScale.x;
                var halfHeight = texture.height / 2 * target.transform.localScale.y;
                target.transform.localPosition = new Vector3(-halfWidth, -halfHeight, 1.0f);
                // In local units one unit equals one pixel, so the offset of half the texture size
                // places the collider over the whole sprite.
                targetCollider.offset = new Vector2((texture.width / 2), (texture.height / 2));
                targetCollider.size = new Vector2(texture.width, texture.height);
                // Uses the larger half-extent, divided by the camera aspect. With halfWidth 384,
                // halfHeight 150 and aspect 1.6, the size is 240.
                dicomCamera.orthographicSize = halfWidth > halfHeight ? halfWidth / dicomCamera.aspect : halfHeight / dicomCamera.aspect;
            }
        }

        /// <summary>
        /// Paints the current tool's footprint over the modified texture: the filled area for brush
        /// and eraser, and the outline for the smart tool. Other tools, or a missing label map,
        /// leave the image untouched.
        /// </summary>
        private void DrawBrush(IntVector3 dp, int brushSize)
        {
            if (manualCorrectionView.annotationLabelMap == null)
            {
                return;
            }
            IntVector3 viewPoint = new IntVector3(0, 0, 0);
            IntVector3[] toolVecs = null;
            if (interactionType == InteractionType.Brush || interactionType == InteractionType.Eraser)
            {
                toolVecs = GetBrushArea(dp, brushSize);
            }
            else if (interactionType == InteractionType.SmartTool)
            {
                toolVecs = GetSmartToolBorders(dp, brushSize);
            }
            else
            {
                return;
            }

            // Resetting the brush layer first keeps the footprint from the previous mouse position
            // off the image.
            Graphics.CopyTexture(currentModifiedTexture, currentModifiedTextureWithBrush);
            SetTexture(currentModifiedTextureWithBrush);
            Color cursorColor = Color.white;

            if (interactionType == InteractionType.Brush)
            {
                // The brush previews in the colour of the label it will paint; eraser and smart
                // tool outlines stay white.
                cursorColor = manualCorrectionView.colorSettings.GetSegmentationBoneColor(manualCorrectionView.currentLabelMapIndex);
            }

            for (int i = 0; i < toolVecs.Length; i++)
            {
                viewPoint = GetViewPoint(new DicomPoint(toolVecs[i].x, toolVecs[i].y, toolVecs[i].z, 0));
                SetModifiedPixel(viewPoint, cursorColor);
            }

            currentModifiedTextureWithBrush.Apply();
        }

        /// <summary>
        /// Rebuilds the modified texture from the raw slice. It scans every voxel of the current
        /// cut and blends each labelled one (value 1 or more) toward its label colour, more
        /// strongly on edges.
        /// </summary>
        private void DrawAllSelectedPoints()
        {
            if (manualCorrectionView.annotationLabelMap != null)
            {
                Graphics.CopyTexture(currentRawTexture, currentModifiedTexture);
                IntVector3 viewPoint;
                Color lerpedColor;
                switch (selectedPlane)
                {
                    case CutPlane.Sagittal:
                        for (int rows = 0; rows < rowCount; rows++)
                        {
                            for (int cols = 0; cols < colCount; cols++)
                            {
                                // Indexed like GetSlice's sagittal buffer, with the reversed slice
                                // index on the volume's second axis.
                                int currentPixelValue = manualCorrectionView.annotationLabelMap.data3D[rows, sliceCount - 1 - currentSliceIndex, cols];

                                if (currentPixelValue >= 1)
                                {
                                    bool edge = false;

                                    edge = IsEdge(rows, cols, currentPixelValue);
                                    viewPoint = GetViewPoint(new DicomPoint(rows, sliceCount - 1 - currentSliceIndex, cols, 0));
                                    lerpedColor = CalculateLerpedColor(viewPoint, currentPixelValue, edge);

                                    currentModifiedTexture.SetPixel(viewPoint.x, viewPoint.y, lerpedColor);
                                }
                            }
                        }
                        break;

                    case CutPlane.Coronal:
                        for (int rows = 0; rows < rowCount; rows++)
                        {
                            for (int cols = 0; cols < colCount; cols++)
                            {
                                int currentPixelValue = manualCorrectionView.annotationLabelMap.data3D[sliceCount - 1 - currentSliceIndex, rows, cols];

                                if (currentPixelValue >= 1)
                                {
                                    bool edge = false;

                                    edge = IsEdge(rows, cols, currentPixelValue);
                                    // The first component is not the volume index, but
                                    // GetViewPoint ignores it for the coronal x and y.
                                    viewPoint = GetViewPoint(new DicomPoint(currentSliceIndex, rows, cols, 0));
                                    lerpedColor = CalculateLerpedColor(viewPoint, currentPixelValue, edge);

                                    currentModifiedTexture.SetPixel(viewPoint.x, viewPoint.y, lerpedColor);
                                }
                            }
                        }
                        break;

                    case CutPlane.Axial:
                        for (int rows = 0; rows < rowCount; rows++)
                        {
                            for (int cols = 0; cols < colCount; cols++)
                            {
                                int currentPixelValue = manualCorrectionView.annotationLabelMap.data3D[rows, cols, sliceCount - 1 - currentSliceIndex];

                                if (currentPixelValue >= 1)
                                {
                                    bool edge = false;

                                    edge = IsEdge(rows, cols, currentPixelValue);
                                    viewPoint = GetViewPoint(new DicomPoint(rows, cols, sliceCount - 1 - currentSliceIndex, 0));
                                    lerpedColor = CalculateLerpedColor(viewPoint, currentPixelValue, edge);

                                    currentModifiedTexture.SetPixel(viewPoint.x, viewPoint.y, lerpedColor);
                                }
                            }
                        }
                        break;
                }
                SetTexture(currentModifiedTexture);
                // Apply after SetTexture still reaches the sprite, because the sprite refers to
                // this same texture object.
                currentModifiedTexture.Apply();
            }
        }

        /// <summary>
        /// Mixes the raw pixel with the label's colour. Starting from raw, not the modified
        /// texture, keeps repeated redraws from stacking. The current label is stronger than other
        /// labels, and edges are stronger than interiors.
        /// </summary>
        private Color CalculateLerpedColor(IntVector3 viewPoint, int labelValue, bool areaEdge)
        {
            float transparency = 0.0f;
            if (labelValue != manualCorrectionView.currentLabelMapIndex)
            {
                if (areaEdge)
                {
                    transparency = transparencyValue * 0.4f;
                }
                else
                {
                    transparency = transparencyValue * 0.1f;
                }
            }
            else
            {
                if (areaEdge)
                {
                    transparency = transparencyValue;
                }
                else
                {
                    transparency = transparencyValue * 0.25f;
                }
            }
            return Color.Lerp(currentRawTexture.GetPixel(viewPoint.x, viewPoint.y), manualCorrectionView.colorSettings.GetSegmentationBoneColor(labelValue), transparency);
        }

        /// <summary>
        /// True when any cell of the 3x3 neighbourhood in the current slice, the centre included,
        /// holds a different value. If a neighbour lookup throws, the empty catch treats the voxel
        /// as interior unless a differing neighbour was already found.
        /// </summary>
        private bool IsEdge(int rows, int cols, int labelValue)
        {
            try
            {
                for (int i = -1; i <= 1; i++)
                {
                    for (int j = -1; j <= 1; j++)
                    {
                        int pixelValue = 0;
                        switch (selectedPlane)
                        {
                            case CutPlane.Sagittal:
                                pixelValue = manualCorrectionView.annotationLabelMap.data3D[rows + i, sliceCount - 1 - currentSliceIndex, cols + j];
                                break;
                            case CutPlane.Coronal:
                                pixelValue = manualCorrectionView.annotationLabelMap.data3D[sliceCount - 1 - currentSliceIndex, rows + i, cols + j];
                                break;
                            case CutPlane.Axial:
                                pixelValue = manualCorrectionView.annotationLabelMap.data3D[rows + i, cols + j, sliceCount - 1 - currentSliceIndex];
                                break;
                            default:
                                return false;
                        }
                        if (pixelValue != labelValue)
                        {
                            return true;
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Recolours only the voxels just painted, which is cheaper than DrawAllSelectedPoints.
        /// Neighbours of those voxels keep their earlier edge shading until the next full redraw.
        /// </summary>
        private void VisualizeAddedPoints(List<DicomPoint> points)
        {
            if (manualCorrectionView.annotationLabelMap != null)
            {
                IntVector3 viewPoint;
                Color lerpedColor;
                foreach (DicomPoint dp in points)
                {
                    bool edge = false;
                    viewPoint = GetViewPoint(dp);
                    // Each plane passes IsEdge its two in-plane coordinates, in the order its
                    // slice indexing expects.
                    if (selectedPlane == CutPlane.Axial)
                    {
                        edge = IsEdge(dp.x, dp.y, dp.value);
                    }
                    else if (selectedPlane == CutPlane.Coronal)
                    {
                        edge = IsEdge(dp.y, dp.z, dp.value);
                    }
                    else if (selectedPlane == CutPlane.Sagittal)
                    {
                        edge = IsEdge(dp.x, dp.z, dp.value);
                    }

                    // Coloured with the current label, since every point here was just given that
                    // label.
                    lerpedColor = CalculateLerpedColor(viewPoint, manualCorrectionView.currentLabelMapIndex, edge);
                    currentModifiedTexture.SetPixel(viewPoint.x, viewPoint.y, lerpedColor);
                }
            }
            SetTexture(currentModifiedTexture);
            currentModifiedTexture.Apply();
        }

        /// <summary>
        /// Redraws the whole slice instead of single voxels, so edges next to cleared voxels are
        /// recomputed too.
        /// </summary>
        private void VisualizeRemovedPoints(List<DicomPoint> points)
        {
            DrawAllSelectedPoints();
            currentModifiedTexture.Apply();
        }
        /// <summary>
        /// Copies one cut into a flat buffer, with rows in the outer loop, and sets the counts for
        /// that plane. Axial uses x, y and z as rows, columns and slices; sagittal uses x, z and y;
        /// coronal uses y, z and x. On startup it also starts at the middle slice.
        /// </summary>
        private short[] GetSlice(int selectedIndex, CutPlane direction, bool startup = false)
        {
            short[] ret = null;
            switch (direction)
            {
                case CutPlane.Axial:
                    rowCount = currentImage.voxelDimensions.x;
                    colCount = currentImage.voxelDimensions.y;
                    sliceCount = currentImage.voxelDimensions.z;

                    if (startup)
                    {
                        // Middle slice by integer division: 300 slices give index 150, and the
                        // volume slice read is 299 - 150 = 149.
                        currentSliceIndex = selectedIndex = (sliceCount / 2);
                        sliceSlider.minValue = 0;
                        sliceSlider.maxValue = sliceCount - 1;
                    }
                    // An out-of-range index is only logged; the copy below still runs with it.
                    if (selectedIndex >= sliceCount)
                    {
                        Debug.LogWarning("Selected index out of range");
                    }
                    ret = new short[rowCount * colCount];
                    int count = 0;
                    for (int x = 0; x < rowCount; x++)
                    {
                        for (int y = 0; y < colCount; y++)
                        {
                            ret[count++] = currentImage.Data3d[x, y, sliceCount - 1 - selectedIndex]; //Inverse slicing
                        }
                    }
                    break;
                case CutPlane.Sagittal:
                    rowCount = currentImage.voxelDimensions.x;
                    colCount = currentImage.voxelDimensions.z;
                    sliceCount = currentImage.voxelDimensions.y;

                    if (startup)
                    {
                        currentSliceIndex = selectedIndex = (sliceCount / 2);
                        sliceSlider.minValue = 0;
                        sliceSlider.maxValue = sliceCount - 1;
                    }
                    if (selectedIndex >= sliceCount)
                    {
                        Debug.LogWarning("Selected index out of range");
                    }
                    ret = new short[rowCount * colCount];
                    int count2 = 0;
                    for (int x = 0; x < rowCount; x++)
                    {
                        for (int z = 0; z < colCount; z++)
                        {
                            ret[count2++] = currentImage.Data3d[x, sliceCount - 1 - selectedIndex, z]; //Inverse slicing
                        }
                    }
                    break;
                case CutPlane.Coronal:
                    rowCount = currentImage.voxelDimensions.y;
                    colCount = currentImage.voxelDimensions.z;
                    sliceCount = currentImage.voxelDimensions.x;

                    if (startup)
                    {
                        currentSliceIndex = selectedIndex = (sliceCount / 2);
                        sliceSlider.minValue = 0;
                        sliceSlider.maxValue = sliceCount - 1;
                    }
                    if (selectedIndex >= sliceCount)
                    {
                        Debug.LogWarning("Selected index out of range");
                    }
                    ret = new short[rowCount * colCount];
                    int count3 = 0;
                    for (int y = 0; y < rowCount; y++)
                    {
                        for (int z = 0; z < colCount; z++)
                        {
                            ret[count3++] = currentImage.Data3d[sliceCount - 1 - selectedIndex, y, z]; //Inverse slicing
                        }
                    }
                    break;
                default:
                    Debug.LogError("Unknown slice direction");
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Packs the slice into 16-bit signed pixel data and builds a minimal single-frame
        /// monochrome dataset. fo-dicom then renders it with the current window and level. It also
        /// sets the sprite's x scale from the voxel spacing.
        /// </summary>
        private Texture2D DataToTexture(short[] data, CutPlane direction, int rows, int cols)
        {

            // Use standard C# for loop to process voxel data.
            byte[] pixelData = new byte[data.Length * 2];
            int dataIndx = 0;
            for (int i = 0; i < data.Length; i++)
            {
                // BitConverter uses the machine's byte order, so the low and high bytes land in
                // the order this platform stores shorts.
                var value = BitConverter.GetBytes(data[i]);
                pixelData[dataIndx] = value[0];
                pixelData[dataIndx + 1] = value[1];
                dataIndx = dataIndx + 2;
            }

            var byteBuffer = new Dicom.IO.Buffer.MemoryByteBuffer(pixelData);
            var dcmDataSet = new DicomDataset();
            dcmDataSet.Add(DicomTag.Columns, new ushort[] { (ushort)cols });
            dcmDataSet.Add(DicomTag.Rows, new ushort[] { (ushort)rows });

            // MONOCHROME2 means higher values render brighter.
            dcmDataSet.Add(DicomTag.PhotometricInterpretation, new string[] { PhotometricInterpretation.Monochrome2.Value });
            dcmDataSet.Add(DicomTag.BitsAllocated, new ushort[] { 16 });
            DicomPixelData pixelData1 = DicomPixelData.Create(dcmDataSet, true);
            pixelData1.BitsStored = 16;
            pixelData1.SamplesPerPixel = 1;
            pixelData1.HighBit = 15;
            pixelData1.PixelRepresentation = PixelRepresentation.Signed;
            pixelData1.PlanarConfiguration = Dicom.Imaging.PlanarConfiguration.Interleaved;
            pixelData1.AddFrame(byteBuffer);

            // Window width and centre are applied here, so a window or level change takes effect
            // only when the slice is rendered again.
            DicomImage dcmImage = new DicomImage(dcmDataSet) { WindowWidth = dicomWindow, WindowCenter = dicomLevel };
            Texture2D texture = dcmImage.RenderImage().AsTexture2D();
            // Point filtering keeps each voxel a sharp square when zoomed.
            texture.filterMode = FilterMode.Point;

            switch (direction)
            {
                case CutPlane.Axial:
                    // Stretches x by the ratio of column spacing to row spacing. With spacings 0.5
                    // and 1.0 on the columns' and rows' axes, the scale is 0.5.
                    target.transform.localScale = new Vector3(currentImage.voxelSize.y / currentImage.voxelSize.x, 1.0f, 1.0f);
                    break;
                case CutPlane.Sagittal:
                    target.transform.localScale = new Vector3(currentImage.voxelSize.z / currentImage.voxelSize.x, 1.0f, 1.0f);
                    break;
                case CutPlane.Coronal:
                    target.transform.localScale = new Vector3(currentImage.voxelSize.z / currentImage.voxelSize.y, 1.0f, 1.0f);
                    break;
            }
            return texture;
        }

        /// <summary>
        /// Fits the camera's viewport to a UI rectangle. Corners 0 and 2 of GetWorldCorners are
        /// bottom-left and top-right. The null camera converts them as overlay-canvas points, and
        /// the rectangle becomes the camera's pixelRect.
        /// </summary>
        public void SetRenderingRectangle(RectTransform target)
        {
            Vector3[] corners = new Vector3[4];
            target.GetWorldCorners(corners);
            Vector3 minimum = RectTransformUtility.WorldToScreenPoint(null, corners[0]);
            Vector3 maximum = RectTransformUtility.WorldToScreenPoint(null, corners[2]);
            Rect rect = new Rect(minimum, (maximum - minimum));
            dicomCamera.pixelRect = rect;
        }

        /// <summary>
        /// Runs block segmentation around the clicked voxel. It writes the returned labels into the
        /// label map, records the old values as one undo step, and redraws the slice.
        /// </summary>
        public void SegmentPointSelected(int xPixel, int yPixel, int brushSize)
        {
            int bs = brushSize;
            IntVector3 dp = GetDicomSpacePoint(xPixel, yPixel);
            // Block corner half a brush back on all three axes. Brush 5 at (100, 200, 50) gives
            // (98, 198, 48).
            IntVector3 bp = new IntVector3(dp.x - (int)(bs * 0.5f), dp.y - (int)(bs * 0.5f), dp.z - (int)(bs * 0.5f));

            CommonAlgorithms.SegmentedImageBlock sib = CommonAlgorithms.SegmentImageBlock(currentImage, manualCorrectionView.annotationLabelMap.DataShort, new long[3] { currentImage.Data3d.GetLength(0), currentImage.Data3d.GetLength(1), currentImage.Data3d.GetLength(2) }, (short)manualCorrectionView.currentLabelMapIndex, dp, new long[3] { bp.x, bp.y, bp.z }, bs, 2f, 500f);

            List<DicomPoint> undo = new List<DicomPoint>();
            List<DicomPoint> current = new List<DicomPoint>();
            int currentBlock = 0;
            // Loops the third axis outermost, then the first, then the second. sib.labels is read
            // in that same order through currentBlock.
            for (long l = sib.blockStart[2]; l < sib.blockStart[2] + sib.blockSizes[2]; l++)
            {
                for (long c = sib.blockStart[0]; c < sib.blockStart[0] + sib.blockSizes[0]; c++)
                {
                    for (long r = sib.blockStart[1]; r < sib.blockStart[1] + sib.blockSizes[1]; r++)
                    {
                        // Old values are saved before being overwritten, so this undo step
                        // restores the block.
                        undo.Add(manualCorrectionView.annotationLabelMap.GetPoint(c, r, l));
                        DicomPoint dicomPoint = new DicomPoint((int)c, (int)r, (int)l, sib.labels[currentBlock]);
                        current.Add(dicomPoint);
                        manualCorrectionView.annotationLabelMap.AddPoint(dicomPoint);
                        currentBlock++;
                    }
                }
            }

            manualCorrectionView.undoSteps.Push(undo);
            manualCorrectionView.undoButton.interactable = true;
            manualCorrectionView.redoButton.interactable = false;
            // A new edit makes any redo history invalid, so it is cleared and the redo button
            // disabled.
            manualCorrectionView.redoSteps.Clear();

            //Visualization

            DestroyTexture();
            UpdateCurrentData(false);
            DrawAllSelectedPoints();
        }

        /// <summary>
        /// Ends a brush or eraser stroke. The voxels recorded during the stroke become one undo
        /// step, and the slice is redrawn.
        /// </summary>
        public void MouseButtonUp()
        {
            if (interactionType == InteractionType.Brush || interactionType == InteractionType.Eraser)
            {
                // Pushes a copy because dicomPointsDrawn is cleared right after and reused by the
                // next stroke.
                manualCorrectionView.undoSteps.Push(new List<DicomPoint>(dicomPointsDrawn));
                manualCorrectionView.undoButton.interactable = true;
                manualCorrectionView.redoButton.interactable = false;
                manualCorrectionView.redoSteps.Clear();
                dicomPointsDrawn.Clear();
                DrawAllSelectedPoints();
            }
        }

        /// <summary>
        /// Only the raw texture is destroyed. The modified and brush textures are reused for the
        /// whole volume and refilled by copying.
        /// </summary>
        public void DestroyTexture()
        {
            if (currentRawTexture != null)
            {
                Destroy(currentRawTexture);
            }
        }
    }
}
