using Oblevan;
using UnityEngine;
using UnityEngine.UI;
using TMPro;



/// <summary>
/// This class is the angle measurement tool to display the angles between 3 points
/// </summary>
public class AngleMeasurementTool : MonoBehaviour
{
    

    /// <summary>
    /// The three clicked points, filled in this order. A null field marks which click comes next,
    /// and Clear sets all three back to null.
    /// </summary>
    PointDisplaySlot radiusStartPoint, radiusAnglePoint, radiusLastPoint;
    // Le point de référence de départ
    // Le point de l'angle radial
    // Le dernier point
    private float angleMeasured;
    private GameObject textValue;
    private TextMeshProUGUI textValueCanvasTmPro;

    private Axis axis1, axis2;
    // Les références d'axes
    [HideInInspector] public Vector3 radiusReferenceAxis; //direction du premier axe dessiné par l'utilisateur

    [HideInInspector] public Vector3 paAxis;
    [HideInInspector] public Vector3 lateralAxis;
    
    private AxisDisplaySlot radiusAxis;
    private AxisDisplaySlot radiusAxis2;
    private AxisDisplaySlot tempRadiusAxis;
    private AxisDisplaySlot radiusArcAxis;
    //Les références axes

    [SerializeField]
    Material displayMaterial;
    [SerializeField]
    Camera cameraView;

    [Header("UI Buttons")]
    [SerializeField]
    UnityEngine.UI.Button angleMeasurementButton;    


    [Header("UI TEXTS")]
    [SerializeField]
    TextMeshProUGUI textValueUiTmPro;
    [SerializeField]
    TextMeshProUGUI typeOfValueTmPro;    

    private Transform drawablesParent;

    /// <summary>
    /// Le parent des objets dessinés
    /// </summary>
    [Header("Canvas")]
    [SerializeField]
    private Transform angleParent;
    [SerializeField]
    private Canvas canvasAngle;
    
    [Header("Font")]
    [SerializeField]
    TMP_FontAsset textCanvasFont;
    [SerializeField]
    TMP_FontAsset textUiFont;

    /// <summary>
    /// La couleur des objets créés
    /// </summary>
    private Color32 axisColor = new Color32(255, 148, 4, 1);    
    [SerializeField]
    string canvasLayerName = "Default";

    /// <summary>
    /// Le nombre de point pour la courbe de bézier arc
    /// </summary>
    [Header("Arc")]
    [SerializeField]
    int arcPositionCount;

    /// <summary>
    /// Le parent des arcs de bézier 
    /// </summary>  
    [SerializeField]
    Transform arcParent;

    /// <summary>
    /// Method to get gameobject used and instantiate around
    /// </summary>
    private void Awake()
    {
        // Later code finds children of this object by index: 0 start point, 1 angle point, 2 first
        // axis, 3 last point, 4 second axis. The creation order in the click handlers has to stay
        // as it is.
        drawablesParent = new GameObject("Radius Axis").transform;
        drawablesParent.parent = angleParent;

        // Keep regular scale
        drawablesParent.transform.localScale = new Vector3(1f, 1f, 1f);

        // ADD LISTENER FOR BUTTON
        angleMeasurementButton.onClick.AddListener(delegate { SetMeasure(true); });

        //Disable  parent on instantiation
        canvasAngle.transform.gameObject.SetActive(false);
        cameraView.transform.localPosition = new Vector3(0, 0, -20000f);

    }

    /// <summary>
    /// Each click fills the next empty point. After the third click, further clicks do nothing
    /// until Clear. Between clicks, a preview line follows the mouse from the last placed point.
    /// </summary>
    void Update()
    {
        // The canvas check stops clicks from placing points while the measurement overlay is
        // hidden.
        if (Input.GetMouseButtonDown(0) && canvasAngle.isActiveAndEnabled)
        {
            Vector3 mousePosition = Input.mousePosition;
            if (radiusStartPoint == null)
            {
                SetAxisStartPoint(mousePosition);
            }
            else if (radiusAnglePoint == null)
            {
                SetAxisAnglePoint(mousePosition);
            }
            else if (radiusLastPoint == null)
            {
                SetAxisLastPoint(mousePosition);
            }

        }
        if (canvasAngle.isActiveAndEnabled)
        {
            if (radiusAnglePoint == null && radiusStartPoint != null) DrawTempAxis(radiusStartPoint);
            else if (radiusLastPoint == null && radiusAnglePoint != null) DrawTempAxis(radiusAnglePoint);
        }
    }

    //When measurement overlayer UI is toggled
    private void OnEnable()
    {
        //Enable layers
        cameraView.enabled = true;
        // Depth 1000 draws this camera after cameras with lower depth, so the overlay renders on
        // top. OnDisable drops it back to -1000.
        cameraView.depth = 1000f;

        canvasAngle.transform.gameObject.SetActive(true);

    }

    private void OnDisable()
    {
        //Disable layers
        cameraView.enabled = false;
        cameraView.depth = -1000f;

        if (textValueUiTmPro.text != null)
        {
            textValueUiTmPro.text = null;
        }
    }

    /// <summary>
    /// Method to set the start point from the mouse position
    /// </summary>
    /// <param name="mousePosition"></param>
    private void SetAxisStartPoint(Vector3 mousePosition)
    {
        RaycastHit result;
        // Only hits on the canvasLayerName layer count. A click over a UI element places no point,
        // so pressing the toolbar button does not also drop a point.
        if (Physics.Raycast(cameraView.ScreenPointToRay(mousePosition), out result, Mathf.Infinity, LayerMask.GetMask(canvasLayerName)) && 
        !UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject()) //not creating point when over UI    
        {      
            // Définis les caractéristiques de l'Axe
            Point point = new Point();
            point.name = "RadiusStart";
            point.point = result.point;
            point.visible = true;

            // Affiche l'axe sur le plan de coupe
            radiusStartPoint = new PointDisplaySlot(point, drawablesParent, displayMaterial, "RadiusStart");
            // Find looks up the name passed to PointDisplaySlot, so the two strings must match or
            // Find returns null.
            drawablesParent.Find("RadiusStart").transform.localScale = new Vector3(1.5f, 1.5f, 1.5f);
            radiusStartPoint.color = axisColor;
        }
    }

    /// <summary>
    /// Method to set the point start point from the mouse position
    /// </summary>
    /// <param name="mousePosition"></param>
    private void SetAxisAnglePoint(Vector3 mousePosition)
    {
        RaycastHit result;
        if (Physics.Raycast(cameraView.ScreenPointToRay(mousePosition), out result, Mathf.Infinity, LayerMask.GetMask(canvasLayerName)) && 
        !UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject()) //not creating point when over UI
        {
            // Mets le bon point 
            Point point = new Point();
            point.name = "RadiusAngle";
            point.point = result.point;
            point.visible = true;


            // Instantie un GameObject au point d'intersection
            radiusAnglePoint = new PointDisplaySlot(point, drawablesParent, displayMaterial, "RadiusAngle");
            drawablesParent.Find("RadiusAngle").transform.localScale = new Vector3(1.5f, 1.5f, 1.5f);
            radiusAnglePoint.color = axisColor;





            // Crée l'axe
            axis1 = new Axis();
            // The axis runs from the angle point toward the start point, so its direction points
            // away from the vertex.
            axis1.start = radiusAnglePoint.point.point;
            axis1.end = radiusStartPoint.point.point;

            //Check if direction is the same as anatomie
            if (Vector3.Dot(radiusReferenceAxis, axis1.direction) < 0) // not the same, change axis, reverse it
            {
                // Inverser les points de départ et d'arrivée 
                var tempPoint = radiusStartPoint;
                radiusStartPoint = radiusAnglePoint;
                radiusAnglePoint = tempPoint;
                //Modifier l'axe
                axis1 = new Axis();
                axis1.start = radiusAnglePoint.point.point;
                axis1.end = radiusStartPoint.point.point;
            }

            // Affiche l'axe sur le plan de coupe et le stocke dans axisRadius
            radiusAxis = AxisUtility.BuildAxisDisplay(axis1, drawablesParent, axisColor, canvasLayerName);
           
            //Rename and scale vectors to show on half axis for better readability
            drawablesParent.GetChild(2).name = "axis1";
            drawablesParent.GetChild(2).localScale = new Vector3(1f, 1f, drawablesParent.GetChild(2).transform.localScale.z);
        }

        // This runs even when the raycast missed, so the label appears after any second click.
        typeOfValueTmPro.fontStyle = FontStyles.Bold;
        typeOfValueTmPro.text = "ANGLE MEASURED :"; //angle display
    }

    /// <summary>
    /// Method to set the start point from the mouse position
    /// </summary>
    /// <param name="mousePosition"></param>
    private void SetAxisLastPoint(Vector3 mousePosition)
    {
        RaycastHit result;
        if (Physics.Raycast(cameraView.ScreenPointToRay(mousePosition), out result, Mathf.Infinity, LayerMask.GetMask(canvasLayerName)) && 
        !UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject()) //not creating point when over UI
        {
            // Définis les caractéristiques du point

            Point point = new Point();
            point.name = "RadiusLastPoint";
            point.point = result.point;
            point.visible = true;


            // Affiche un Gameobject au point d'intersection
            radiusLastPoint = new PointDisplaySlot(point, drawablesParent, displayMaterial, "RadiusLast");
            drawablesParent.Find("RadiusLast").transform.localScale = new Vector3(1.5f, 1.5f, 1.5f);
            radiusLastPoint.color = axisColor;

            //Set last axis

            axis2 = new Axis();
            // This axis runs from the last point toward the angle point, the opposite sense to
            // axis1, which is why the angle below negates it.
            axis2.start = radiusLastPoint.point.point;
            axis2.end = radiusAnglePoint.point.point;


            //Check if direction nto the same as anatomie
            if (Vector3.Dot(radiusReferenceAxis, axis2.direction) < 0) // not the same, change axis, reverse it
            {
                //Inverser les points de départs et d'arrivées 
                var tempPoint = radiusAnglePoint;
                radiusAnglePoint = radiusLastPoint;
                radiusLastPoint = tempPoint;
                //Modifier l'axe
                axis2 = new Axis();
                axis2.start = radiusLastPoint.point.point;
                axis2.end = radiusAnglePoint.point.point;
            }
            //Create last axis and store it in axistype
            radiusAxis2 = AxisUtility.BuildAxisDisplay(axis2, drawablesParent, axisColor, canvasLayerName);
            // Clear temporary axis
            if (tempRadiusAxis != null) tempRadiusAxis.Clear();

            //Rename and scale vectors to show on half axis for better readability
            drawablesParent.GetChild(4).name = "axis2";
            drawablesParent.GetChild(4).localScale = new Vector3(1f, 1f, drawablesParent.GetChild(4).transform.localScale.z);

            // Angle between the two axes joined at the angle point
            angleMeasured = Vector3.Angle(axis1.direction, -axis2.direction);

            //Display arc of bezier between point and axis
            DrawArc();

            //Display text value
            DisplayTextValue();
            
            //Refresh
            canvasAngle.renderMode = RenderMode.ScreenSpaceCamera;
            
        }
    }

    /// <summary>
    /// Draws a arc (bezier curve) between 2 points
    /// </summary>
    private void DrawArc()
    {
        //By default height of the center point
        Point point1 = new Point();
        point1.name = "HalfAxisAngle1";
        // point1 and point2 are the midpoints of each arm, and middlePoint lies halfway between
        // them.
        point1.point = (radiusStartPoint.point.point + radiusAnglePoint.point.point)/2;
        point1.visible = true;

        Point point2 = new Point();
        point2.name = "HalfAxisAngle2";
        point2.point = (radiusLastPoint.point.point + radiusAnglePoint.point.point)/2;
        point2.visible = true;

        Point middlePoint = new Point();
        middlePoint.name = "centerArc";
        middlePoint.point = (point2.point + point1.point)/2;
        middlePoint.visible = true;

        // Determine morphology of the curve

        // This step determine the curve from the start point to angle point
        Vector3 middle1 = (point1.point + radiusAnglePoint.point.point)/2;
        Vector3 arc = (middlePoint.point + (middle1 + ((point2.point + radiusAnglePoint.point.point)/2))/2)/2;
        // This step determine the curve from angle point to the last point
        Vector3 middle2 = (point2.point + radiusAnglePoint.point.point)/2;
        

        

        // This step determine where bezier curve should stop according to curve from the start point 
        // Start Point is ardenly far from the center point
        Vector3 middleAxis = (radiusStartPoint.point.point + radiusLastPoint.point.point)/2;
        // The shorter arm sets the arc radius. The ratio shortLen/longLen is in 0..1 and pulls the
        // long arm's end point inward. Example: arms of 4 and 8 put middle1 at 1 from the vertex
        // and middle2 at 2. The ratio 1/2 pulls middle2 back to 1, so both ends sit at equal
        // distance.
        if(radiusAxis.length <= radiusAxis2.length)
        {
            //Start point further from center point
            //The iteration from the center point
            middleAxis = Vector3.Lerp(radiusStartPoint.point.point, middleAxis, (radiusStartPoint.point.point - radiusAnglePoint.point.point).magnitude/(radiusLastPoint.point.point - radiusAnglePoint.point.point).magnitude);
            //The iteration of the straight half axis
            middle2 = Vector3.Lerp(radiusAnglePoint.point.point, middle2, (middle1 - radiusAnglePoint.point.point).magnitude/(middle2 - radiusAnglePoint.point.point).magnitude);
        }
        else{
            //Last point further from center point
            //The iteration from the center point
            middleAxis = Vector3.Lerp(radiusLastPoint.point.point, middleAxis, (radiusLastPoint.point.point - radiusAnglePoint.point.point).magnitude/(radiusStartPoint.point.point - radiusAnglePoint.point.point).magnitude);
            //The iteration of the straight half axis
            middle1 = Vector3.Lerp(radiusAnglePoint.point.point, middle1, (middle2 - radiusAnglePoint.point.point).magnitude/(middle1 - radiusAnglePoint.point.point).magnitude);
        }

        // This step determine the shape of the curve
        arc = Vector3.Lerp(middleAxis, radiusAnglePoint.point.point, 0.7f);


        
        // t advances by 1/arcPositionCount, so it ends at (n-1)/n and the curve stops just short
        // of middle2. n samples give n-1 segments, and a count of 0 or 1 draws nothing.
        float t = 0f;
        
        Vector3 B = new Vector3(0, 0, 0);

        // For each arc positions draw from point to point
        // The bezier curve algorithm : https://en.wikipedia.org/wiki/B%C3%A9zier_curve (https://www.gamedev.net/tutorials/programming/math-and-physics/bezier-curves-part-i-r2466/)
        for (int i = 0; i < arcPositionCount; i++)
        {
            Vector3 saveB = B;
            // Quadratic Bezier with end points middle1 and middle2 and control point arc.
            B = (1 - t) * (1 - t) * middle1 + 2 * (1 - t) * t * arc + t * t * middle2;

            // The first pass only seeds B. Each later pass draws one segment from the previous
            // sample to the current one.
            if (i > 0)
            {
                //Construct point
                Oblevan.Point pointArc1 = new Oblevan.Point();
                pointArc1.name = "arcPoint";
                pointArc1.point = saveB;
                pointArc1.visible = true;

                Oblevan.Point pointArc2 = new Oblevan.Point();
                pointArc2.name = "arcPoint2";
                pointArc2.point = B;
                pointArc2.visible = true;

                //Create axis and display them using AxisUtility
                var axisArc = new Axis();
                axisArc.start = pointArc1.point;
                axisArc.end = pointArc2.point;
                // Only the last segment is kept in radiusArcAxis. Clear uses it as a flag and then
                // destroys every child of arcParent.
                radiusArcAxis = AxisUtility.BuildAxisDisplay(axisArc, arcParent, axisColor, canvasLayerName);

            }
            //Step in float progress
            t += 1f/arcPositionCount;

        }
        
        //Rename and scale arc vectors to far away, higher scale-> get rid of zfighting and would not be cut by some camera in other scenes uses
        foreach(Transform r in arcParent)
        {
            r.transform.localScale = new Vector3(1f, 1f, 950f);
        }
    }
    /// <summary>
    /// Method to display text value
    /// </summary>
    private void DisplayTextValue()
    {
        //Create gameobject
        if (textValue == null)
        {
            textValue = new GameObject();
            textValue.name = "Angle value";
            textValue.transform.SetParent(drawablesParent);
            textValue.AddComponent<TextMeshProUGUI>();

            textValueCanvasTmPro = textValue.GetComponent<TextMeshProUGUI>();
        }

        //Set rect transform
        textValue.GetComponent<RectTransform>().sizeDelta = new Vector2(45f, 10f);
        textValue.GetComponent<RectTransform>().localScale = new Vector3(1f, 1f, 1f);
        textValue.GetComponent<RectTransform>().transform.rotation = new Quaternion(0f, 0f, 0f, 0f);

        //Base TMPro
        textValueCanvasTmPro.color = Color.black;
        // "f2" gives two decimals, e.g. 45.5 shows as "45.50°".
        textValueCanvasTmPro.text = angleMeasured.ToString("f2") + "°";
        textValueCanvasTmPro.fontSize = 11f;
        textValueCanvasTmPro.font = textCanvasFont;

        //Draw in info button
        textValueUiTmPro.text = textValueCanvasTmPro.text;
        textValueUiTmPro.font = textUiFont;

        //Place Text object
        SetTextPosition();

    }

    /// <summary>
    /// Method that place text in angle method
    /// </summary>
    private void SetTextPosition()
    {
        // Indices 0, 1 and 3 are the start, angle and last points. The x and y of the vertex are
        // compared with the midpoint of the two outer points.
        float szPoint1 = drawablesParent.GetChild(1).transform.localPosition.x;
        float szPoint2 = (drawablesParent.GetChild(0).transform.localPosition.x + drawablesParent.GetChild(3).transform.localPosition.x)/2;
        float czPoint1 = drawablesParent.GetChild(1).transform.localPosition.y;
        float czPoint2 = (drawablesParent.GetChild(0).transform.localPosition.y + drawablesParent.GetChild(3).transform.localPosition.y)/2;

        Vector3 angle = drawablesParent.GetChild(1).transform.localPosition;


        //Optimizers - for a better display of the number

        /*Move TextValue regarding the x and the y value:
               
        If there is only a point of difference, is in top :

        First point --X-------
                     |       |
                     |       |
                     |       X Second point
                     |       |
        First Point--X-------
        */


        //The value of separation in height and width determine wich value inferior to the other determine the displacement
        
        if (czPoint2>czPoint1){
            textValue.transform.localPosition = new Vector3(angle.x,angle.y-12f,angle.z);
        }else if(czPoint2<= czPoint1){
            textValue.transform.localPosition = new Vector3(angle.x,angle.y+10f,angle.z);
        }
        if (szPoint2 > szPoint1){

            textValue.transform.localPosition = new Vector3(angle.x -20f,textValue.transform.localPosition.y,angle.z);
            // Angles over 100 degrees open wider, so the label moves a further 11 units outward.
            if (angleMeasured>100)
            {
                textValue.transform.localPosition = new Vector3(textValue.transform.localPosition.x - 11f, textValue.transform.localPosition.y + 5f, textValue.transform.localPosition.z);
            }
        }else if (szPoint2 <= szPoint1){

            textValue.transform.localPosition = new Vector3(angle.x +20f,textValue.transform.localPosition.y,angle.z);
            if (angleMeasured>100)
            {
                textValue.transform.localPosition = new Vector3(textValue.transform.localPosition.x + 11f, textValue.transform.localPosition.y - 3f, textValue.transform.localPosition.z);
            }
        }
    }

    /// <summary>
    /// Method to draw temporary axis at radius angle measure
    /// </summary>
    /// <param name="pointToEnd"></param>
    private void DrawTempAxis(PointDisplaySlot pointToEnd)
    {
 
        RaycastHit result;
        // There is no UI check here, so the preview keeps following the mouse even over UI.
        if (Physics.Raycast(cameraView.ScreenPointToRay(Input.mousePosition), out result, Mathf.Infinity, LayerMask.GetMask(canvasLayerName)))
        {  
            //Axis to display
            Axis previewAxis = new Axis();
            previewAxis.start = result.point;
            previewAxis.end = pointToEnd.point.point;
            previewAxis.name = "Temp Axis";
            
            //Create the axis with AxisUtility
            if (tempRadiusAxis != null) tempRadiusAxis.Destroy(true);
            tempRadiusAxis = AxisUtility.BuildAxisDisplay(previewAxis, canvasAngle.transform, axisColor, canvasLayerName); 

            //Scale the axis
            foreach (Transform t in canvasAngle.transform)
            {
                // angleParent is skipped because it holds drawablesParent, whose scale was set in
                // Awake.
                if (t != angleParent.transform)
                {
                    t.transform.localScale = new Vector3(1f, 1f, t.transform.localScale.z);
                }
            }


            // radiusAxis is set only after the second point, so the live angle shows while the
            // third point is being placed.
            if (radiusAxis != null)
            {
                //Calculate the angle
                angleMeasured = Vector3.Angle(axis1.direction, -previewAxis.direction);
               
                //Display it in the info button
                textValueUiTmPro.text = angleMeasured.ToString("f2") + "°";
                textValueUiTmPro.font = textUiFont;
            }
        }


    }

    /// <summary>
    /// Method defining measurement overlayer UI toggle
    /// </summary>
    /// <param name="value"></param>
    public void SetMeasure(bool value)
    {
        
        // Clear runs on both opening and closing, so each toggle starts a fresh measurement.
        canvasAngle.transform.gameObject.SetActive(value);
        Clear();
    }

    /// <summary>
    /// Method to clear values
    /// </summary>
    public void Clear()
    {
        // Italic marks the empty state. SetAxisAnglePoint sets plain bold once a measurement is
        // under way.
        typeOfValueTmPro.fontStyle = FontStyles.Bold | FontStyles.Italic;
        //Clear point 
        if (radiusStartPoint != null)
        {
            radiusStartPoint.Destroy(true);
            radiusStartPoint = null;
        }

        if (radiusAnglePoint != null)
        {
            radiusAnglePoint.Destroy(true);
            radiusAnglePoint = null;
        }

        if (radiusLastPoint != null)
        {
            radiusLastPoint.Destroy(true);
            radiusLastPoint = null;
        }

        //Clear axis
        if (radiusAxis != null)
        {
            radiusAxis.Destroy(true);
            radiusAxis = null;
        }


        if (radiusAxis2 != null)
        {
            radiusAxis2.Destroy(true);
            radiusAxis2 = null;
        }


        if (tempRadiusAxis != null)
        {
            tempRadiusAxis.Destroy(true);
            tempRadiusAxis = null;
        }
        if (radiusArcAxis != null)
        {
            foreach(Transform child in arcParent)
            {
                GameObject.Destroy(child.gameObject);
            }
            radiusArcAxis = null;
        }


        if (textValueUiTmPro.text != null)
        {
            textValueUiTmPro.text = null;
        }

        if(textValue != null)
        {
            GameObject.Destroy(textValue);
        }

    }



}
