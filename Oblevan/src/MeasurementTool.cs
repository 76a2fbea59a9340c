/*
 * Lets the user measure a straight distance between two points clicked on objects in one physics
 * layer and shows it as millimetre text. The button enables measuring and clears the last result;
 * Update then takes the first left click as the start, rebuilds a preview axis from it to the
 * cursor every second frame, and takes the next click as the end, which fixes the final axis and
 * length. All displays live under one child transform and are removed by Clear, which also runs
 * when measuring is switched off with only a start point placed.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Oblevan;
using UnityEngine.EventSystems;

public class MeasurementTool : MonoBehaviour
{
    private PointDisplaySlot radiusStartPoint;
    private PointDisplaySlot radiusEndPoint;
    private AxisDisplaySlot radiusAxis;
    private AxisDisplaySlot tempRadiusAxis;

    //axis parent
    private Transform drawablesParent;

    private float lengthMeasured;

    /// <summary>
    /// Multiplies every displayed length; at 1 the axis length in world units is shown directly as
    /// millimetres.
    /// </summary>
    private float scaleFactor = 1.0f;

    /// <summary>
    /// Frame divisor for the preview: with 2, the preview axis is rebuilt only on even frame
    /// numbers.
    /// </summary>
    private int interval = 2;

    /// <summary>
    /// Direction the final axis is checked against; the two end points are swapped when the axis
    /// points away from it.
    /// </summary>
    [HideInInspector] public Vector3 radiusReferenceAxis;
    [HideInInspector] public Vector3 paAxis;
    [HideInInspector] public Vector3 lateralAxis;

    //axis color
    private Color32 axisColor = new Color32(255, 148, 4, 1);

    [SerializeField]
    private Material displayMaterial;

    [SerializeField]
    private Camera cameraView;

    [Header("Canvas name")]
    [SerializeField]
    private string canvasLayerName = "Default";

    [Header("UI Buttons")]
    [SerializeField]
    private Button measurementLengthButton;

    [Header("UI TEXTS")]
    [SerializeField]
    private TextMeshProUGUI textValueTmPro;

    [SerializeField]
    private TextMeshProUGUI typeOfValueTmPro;

    [Header("Font")]
    [SerializeField]
    private TMP_FontAsset textUiFont;

    private bool isMeasurable = false;

    private bool isMeasured = false;

    public bool IsMeasurable
    {
        get
        {
            return isMeasurable;
        }
        set
        {
            isMeasurable = value;
        }
    }

    public bool IsMeasured
    {
        get
        {
            return isMeasured;
        }
        set
        {
            isMeasured = value;
        }
    }

    private void Awake()
    {
        // Every display this tool creates is parented here, under this component's object.
        drawablesParent = new GameObject("Radius Axis").transform;
        drawablesParent.parent = transform;

        measurementLengthButton.onClick.AddListener(() =>
        {           
            SetMeasure(true);          
        }
        );
    }

    private void Update()
    {
        // Once both points exist, further clicks are ignored until Clear resets them.
        if (Input.GetMouseButtonDown(0) && isMeasurable == true)
        {
            Vector3 mousePosition = Input.mousePosition;

            if (radiusStartPoint == null)
            {
                SetAxisStartPoint(mousePosition);
            }
            else if (radiusEndPoint == null)
            {
                SetAxisEndPoint(mousePosition);
            }
        }

        if (radiusStartPoint != null && radiusEndPoint == null && Time.frameCount % interval == 0 && isMeasurable == true)
        {
            DrawTempAxis();
        }

        // Switching measuring off with only a start point discards the half-finished measurement;
        // a finished one is kept.
        if (radiusStartPoint != null && radiusEndPoint == null && isMeasurable == false)
        {
            Clear();
        }
    }

    private void SetAxisStartPoint(Vector3 mousePosition)
    {
        var ray = cameraView.ScreenPointToRay(mousePosition);

        // Only colliders on canvasLayerName are hit, and clicks over UI elements are ignored so
        // button presses do not place points.
        var isHitStart = Physics.Raycast(ray, out var hitInfo, Mathf.Infinity, LayerMask.GetMask(canvasLayerName));

        //Check if pointer is over an object
        if (isHitStart && !EventSystem.current.IsPointerOverGameObject())
        {
            Oblevan.Point radiusStart = new Oblevan.Point()
            {
                name = "RadiusStart",
                point = hitInfo.point,
                visible = true
            };

            radiusStartPoint = new PointDisplaySlot(radiusStart, drawablesParent, displayMaterial, "RadiusStart");
            radiusStartPoint.color = axisColor;

            typeOfValueTmPro.fontStyle = FontStyles.Bold;
            typeOfValueTmPro.text = "LENGTH MEASURED :";
        }
    }
    private void SetAxisEndPoint(Vector3 mousePosition)
    {
        var ray = cameraView.ScreenPointToRay(mousePosition);

        var isHitEnd = Physics.Raycast(ray, out var hitInfo, Mathf.Infinity, LayerMask.GetMask(canvasLayerName));

        //Check if pointer is over an object
        if (isHitEnd && !EventSystem.current.IsPointerOverGameObject())
        {
            Oblevan.Point radiusEnd = new Oblevan.Point()
            {
                name = "RadiusEnd",
                point = hitInfo.point,
                visible = true
            };

            radiusEndPoint = new PointDisplaySlot(radiusEnd, drawablesParent, displayMaterial, "RadiusEnd");
            radiusEndPoint.color = axisColor;

            Axis radius = new Axis()
            {
                start = radiusEndPoint.point.point,
                end = radiusStartPoint.point.point
            };

            // A negative dot product means the axis, built from end point to start point, faces
            // away from radiusReferenceAxis; the two slots are then swapped and the axis rebuilt
            // from them, reversing which clicked point comes first.
            if (Vector3.Dot(radiusReferenceAxis, radius.direction) < 0.0f)
            {
                var temp = radiusStartPoint;

                radiusStartPoint = radiusEndPoint;

                radiusEndPoint = temp;

                radius = new Axis()
                {
                    start = radiusEndPoint.point.point,
                    end = radiusStartPoint.point.point
                };
            }

            radiusAxis = AxisUtility.BuildAxisDisplay(radius, drawablesParent, axisColor, canvasLayerName);

            if (tempRadiusAxis != null)
            {
                tempRadiusAxis.Clear();
            }

            isMeasured = true;

            // For example an axis 12.3456 long at scale 1 shows as "12.35 MM".
            lengthMeasured = radiusAxis.length * scaleFactor;

            textValueTmPro.text = lengthMeasured.ToString("f2") + " MM";

            textValueTmPro.font = textUiFont;
        }
    }

    private void DrawTempAxis()
    {
        var ray = cameraView.ScreenPointToRay(Input.mousePosition);

        var isHit = Physics.Raycast(ray, out var hitInfo, Mathf.Infinity, LayerMask.GetMask(canvasLayerName));

        //Check if pointer is over an object
        if (isHit && !EventSystem.current.IsPointerOverGameObject())
        {
            // The preview runs from the cursor hit to the start point, the same end-to-start order
            // as the final axis before any swap.
            Axis previewAxis = new Axis()
            {
                start = hitInfo.point,
                end = radiusStartPoint.point.point
            };

            if (tempRadiusAxis != null)
            {
                // The previous preview is destroyed before a new one is built, so at most one
                // preview exists at a time.
                tempRadiusAxis.Destroy(true);
            }

            tempRadiusAxis = AxisUtility.BuildAxisDisplay(previewAxis, drawablesParent, axisColor, canvasLayerName);

            lengthMeasured = tempRadiusAxis.length * scaleFactor;

            textValueTmPro.text = lengthMeasured.ToString("f2") + " MM";
        }
    }

    /// <summary>
    /// Enabling also clears, so each button press starts a fresh measurement.
    /// </summary>
    private void SetMeasure(bool value)
    {
        isMeasurable = value;
        Clear();
    }

    /// <summary>
    /// Removes every point and axis display and the value text and resets isMeasured, but leaves
    /// isMeasurable as it is, so a new measurement starts with the next click.
    /// </summary>
    public void Clear()
    {
        typeOfValueTmPro.fontStyle = FontStyles.Bold | FontStyles.Italic;

        if (radiusStartPoint != null)
        {
            radiusStartPoint.Destroy(true);
            radiusStartPoint = null;
        }

        if (radiusEndPoint != null)
        {
            radiusEndPoint.Destroy(true);
            radiusEndPoint = null;
        }

        if (radiusAxis != null)
        {
            radiusAxis.Destroy(true);
            radiusAxis = null;
        }

        if (textValueTmPro.text != null)
        {
            textValueTmPro.text = null;
        }

        if (tempRadiusAxis != null)
        {
            tempRadiusAxis.Destroy(true);
            tempRadiusAxis = null;
        }

        isMeasured = false;
    }
}
