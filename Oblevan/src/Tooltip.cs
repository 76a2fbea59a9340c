/*
 * Shows a tooltip after the pointer rests on a UI element. Entering starts a coroutine that waits
 * renderer.waitToSpawnTime seconds; Spawn then asks the TooltipRenderer to show text at the
 * midpoint of one edge of this RectTransform. Leaving stops the wait and hides the tip. spawned
 * stops Spawn and UnSpawn from acting twice. renderer must be set before the pointer enters, which
 * TooltipRenderer's Awake does.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;

public class Tooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public TooltipRenderer renderer { get; set; }
    [SerializeField]
    LeftOrRight side;
    [TextArea]
    [SerializeField]
    string text;

    void IPointerEnterHandler.OnPointerEnter(PointerEventData eventData)
    {
        // Entering while the left button is held, as during a drag, starts no wait.
        if (Input.GetMouseButton((int)PointerEventData.InputButton.Left)) return;

        StartCoroutine(WaitToSpawn()); 

        DEBUGMouseOver = true;
    }

    void IPointerExitHandler.OnPointerExit(PointerEventData eventData)
    {
        // This cancels a pending WaitToSpawn, so a brief pass over the element never shows the tip
        // later.
        StopAllCoroutines();
        UnSpawn();

        DEBUGMouseOver = false;
    }

    bool spawned;
    bool waitingToSpawn;

    IEnumerator WaitToSpawn()
    {
        waitingToSpawn = true;

        float time = 0;
        // The wait counts frame time. A wait time of 0 skips the loop, and the tip spawns in the
        // same frame.
        while (time < renderer.waitToSpawnTime)
        {
            time += Time.deltaTime;
            yield return null;
        }

        waitingToSpawn = false;
        Spawn();
    }

    void Spawn()
    {
        if (spawned) return;
        spawned = true;

        // compute screen position
        Vector3[] corners = new Vector3[4];
        (transform as RectTransform).GetWorldCorners(corners);

        Vector3 ScreenPosition = Vector3.zero;

        switch (side)
        {
            case LeftOrRight.Left:
                // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right. So Left
                // uses the right edge's midpoint and Right uses the left edge's.
                ScreenPosition = corners[2] + corners[3];
                ScreenPosition /= 2;
                break;
            case LeftOrRight.Right:
                ScreenPosition = corners[0] + corners[1];
                ScreenPosition /= 2;
                break;
        }

        renderer.ShowTooltip(text, this, side, RectTransformUtility.WorldToScreenPoint(renderer.view3DCamera, ScreenPosition));
    }

    void UnSpawn()
    {
        if (!spawned) return;

        spawned = false;
        renderer.HideTooltip(this);
    }

    public bool DEBUGMouseOver = false;

}
