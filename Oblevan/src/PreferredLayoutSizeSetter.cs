/*
 * Copies this RectTransform's current width and height into a LayoutElement's preferred size
 * whenever the rect changes, then forces canvases to update so parent layouts pick up the new size
 * immediately.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(RectTransform))]
public class PreferredLayoutSizeSetter : UIBehaviour
{
    [SerializeField]
    private LayoutElement layoutElement;
    private RectTransform rectTransform;

    protected override void Awake()
    {
        rectTransform = (RectTransform)transform;
    }

    protected override void OnRectTransformDimensionsChange()
    {
        // Skips the change when no LayoutElement is assigned or when Awake has not yet cached the
        // transform.
        if (layoutElement != null && rectTransform != null)
        {
            layoutElement.preferredHeight = rectTransform.rect.height;
            layoutElement.preferredWidth = rectTransform.rect.width;
            Canvas.ForceUpdateCanvases();
        }
    }
}
