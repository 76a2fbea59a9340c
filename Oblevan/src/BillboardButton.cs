/*
 * Draws a sprite placed at a base point plus fixed offsets along two axes, turns it each frame
 * using the parallel axis and the direction from the camera, and tints it from a ColorBlock
 * according to mouse state. Unity's mouse messages only set the mouseOver and mousePressed flags
 * and fire the OnPress and OnRelease delegates. Update then reads those flags, so the tint follows
 * an event on the next Update.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(SpriteRenderer))]
public class BillboardButton : MonoBehaviour
{
    public delegate void OnPressFunc();

    //  Guaranteed not to change: assume set from inspector and don't touch
    public Camera       camera;
    public Vector3      parallelAxis            = Vector3.forward;
    public Vector3      perpendicularAxis;
    public float        parallelOffset;
    public float        perpendicularOffset;

    //  Don't look in the inspector: will likely change frequently and differ across instances
    public Vector3      position;
    public OnPressFunc  OnPress;
    public OnPressFunc  OnRelease;
    public ColorBlock   colors;

    SpriteRenderer renderer;
    public bool    mouseOver;
    public bool    mousePressed;

    void Awake()
    {
        renderer = GetComponent<SpriteRenderer>();
        position = transform.position;
    }

    void Update()
    {
        // position is the base point captured in Awake, and the offsets are added to it every
        // frame. Move the button by writing position: any direct change to transform.position is
        // overwritten here.
        transform.position = position + parallelAxis * parallelOffset + perpendicularAxis * perpendicularOffset;

        // Rotate the billboard to face the camera
        Vector3 cameraRelative      = position - camera.transform.position;
        Vector3 cameraParallel      = parallelAxis;
        // This axis is perpendicular to both the fixed axis and the line to the camera. If the
        // camera lies on the parallel axis through position, the cross product is zero and
        // normalizes to a zero vector.
        Vector3 cameraPerpendicular = Vector3.Cross(cameraParallel, cameraRelative).normalized;

        // LookRotation points forward along the parallel axis with up toward the perpendicular,
        // and the extra 90 degree turn about that perpendicular tips the sprite over.
        transform.rotation          = Quaternion.AngleAxis(90.0f, cameraPerpendicular) 
            * Quaternion.LookRotation(cameraParallel, cameraPerpendicular);

        // Pressed takes priority over hover, so a held button keeps pressedColor even after the
        // pointer leaves it.
        if (mousePressed)
            renderer.color = colors.pressedColor;
        else if (mouseOver) 
            renderer.color = colors.highlightedColor;
        else
            renderer.color = colors.normalColor;
    }

    public void OnMouseOver()
    {
        mouseOver = true;
    }

    public void OnMouseExit()
    {
        mouseOver = false;
    }

    public void OnMouseDown()
    {
        // The delegate runs before the flag is set, so an OnPress handler still sees mousePressed
        // as false.
        OnPress?.Invoke();
        mousePressed = true;
    }

    public void OnMouseUp()
    {
        OnRelease?.Invoke();
        mousePressed = false;
    }
}
