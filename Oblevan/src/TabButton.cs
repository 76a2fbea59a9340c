/*
 * A Button that saves its inspector colors in Awake and switches its ColorBlock between those and
 * a single selected color when OnSelectTab or OnDeselectTab is called. view is looked up once,
 * from the ITabView component on the serialized GameObject.
 */
using UnityEngine;
using UnityEngine.UI;

public class TabButton : Button
{
    public ITabView view { get; private set; }

    [SerializeField]
    GameObject _view;

    Color normalColor, highlightedColor, pressedColor, selectedColor;

    protected override void Awake()
    {
        base.Awake();

        // These copies are taken before any tab switch changes colors, because OnDeselectTab
        // restores from them.
        normalColor         = colors.normalColor;
        highlightedColor    = colors.highlightedColor;
        pressedColor        = colors.pressedColor;
        selectedColor       = colors.selectedColor;

        // view is null when no GameObject is assigned or when it has no ITabView component.
        view                = _view? _view.GetComponent<ITabView>() : null;
    }

    public void OnSelectTab()
    {
        var selectedBlock = colors;
        selectedBlock.normalColor = selectedColor;
        selectedBlock.highlightedColor = selectedColor;
        selectedBlock.pressedColor = selectedColor;
        // A zero fade makes the switch instant. OnDeselectTab also leaves the fade at zero rather
        // than restoring the original value.
        selectedBlock.fadeDuration = 0.0f;

        // ColorBlock is a struct, so the edited copy must be assigned back for the Button to use
        // it.
        colors = selectedBlock;
    }

    public void OnDeselectTab()
    {
        var selectedBlock = colors;
        selectedBlock.normalColor = normalColor;
        selectedBlock.highlightedColor = highlightedColor;
        selectedBlock.pressedColor = pressedColor;
        selectedBlock.fadeDuration = 0.0f;

        colors = selectedBlock;
    }
}
