/*
 * A world-space sprite button without billboard placement. Unity's mouse messages set hover and
 * press flags and fire the OnPress and OnRelease delegates, and Update tints the sprite from the
 * ColorBlock, with pressed taking priority over hover.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(SpriteRenderer))]
public class WorldButton : MonoBehaviour
{
    public delegate void OnPressFunc();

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
        // A held button keeps pressedColor even after the pointer leaves it.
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
