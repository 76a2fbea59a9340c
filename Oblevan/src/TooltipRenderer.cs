/*
 * Owns two Text displays, one per screen side, and tracks the Tooltip that last called ShowTooltip
 * as the current owner. Awake hands itself to every Tooltip that Resources.FindObjectsOfTypeAll
 * returns, inactive ones included, and hides both displays. HideTooltip acts only for the current
 * owner, so a late exit from an earlier element cannot hide a newer tip.
 */
using UnityEngine;
using UnityEngine.UI;

public class TooltipRenderer : MonoBehaviour
{
    [SerializeField]
    private float _waitToSpawnTime = 0;
    public float waitToSpawnTime => _waitToSpawnTime;

    Tooltip currentOwner;
    [SerializeField]
    Text leftTipDisplay;
    [SerializeField]
    Text rightTipDisplay;

    public Camera view3DCamera;

    void Awake()
    {
        var tooltips = Resources.FindObjectsOfTypeAll<Tooltip>();
        foreach (Tooltip tip in tooltips)
        {
            tip.renderer = this;
        }

        leftTipDisplay.gameObject.SetActive(false);
        rightTipDisplay.gameObject.SetActive(false);
    }

    public void ShowTooltip(string text, Tooltip owner, LeftOrRight screenSide, Vector2 screenPosition)
    {
        currentOwner = owner;

        // Only the chosen side's display is enabled here; the other display is not touched.
        Text tipDisplay = screenSide == LeftOrRight.Left ? leftTipDisplay : rightTipDisplay;
        tipDisplay.gameObject.SetActive(true);
        tipDisplay.text = text;

        Vector2 position = screenPosition;
        tipPosition = position;
        tipDisplay.rectTransform.position = position;
    }

    public Vector2 mousePosition;
    public Vector2 tipPosition;

    void Update()
    {
        // mousePosition records the pointer every frame, and tipPosition keeps the point of the
        // last tip shown.
        mousePosition = Input.mousePosition;
    }

    public static Rect RectTransformToScreenSpace(RectTransform transform)
    {
        Vector2 size = Vector2.Scale(transform.rect.size, transform.lossyScale);
        // The rect is centered on the transform's position, with its size scaled by lossyScale.
        // For example, a 100×20 rect at scale 2 centered at (500,300) gives x 400, y 280, 200×40.
        return new Rect((Vector2)transform.position - (size * 0.5f), size);
    }

    public void HideTooltip(Tooltip caller)
    {
        if (currentOwner == caller)
        {
            leftTipDisplay.gameObject.SetActive(false);
            rightTipDisplay.gameObject.SetActive(false);
        }
    }
}
