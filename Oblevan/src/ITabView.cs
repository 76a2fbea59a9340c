/*
 * Tab view with a settable view index, its PanelBoxes and a visibility switch.
 */
using Oblevan.UI;
using UnityEngine;

public interface ITabView
{
    int viewIndex { get; set; }
    PanelBox[] GetPanels();
    void SetVisible(bool value);
}
