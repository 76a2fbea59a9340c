/*
 * Swaps in a new set of panels: every old panel is hidden first, then only new panels with
 * isEnabled set are shown, so a panel in both sets stays visible only if it is enabled.
 */
namespace Oblevan.UI
{
    public class PanelViewer
    {
        private PanelBox[] panels;
        public void SetPanels(PanelBox[] _panels)
        {
            if(panels != null)
            {
                foreach(PanelBox panelBox in panels)
                {
                    panelBox.SetVisible(false);
                }
            }
            foreach (PanelBox panelBox in _panels)
            {
                if (panelBox.isEnabled)
                {
                    panelBox.SetVisible(true);
                }
            }

            panels = _panels;
        }
    }
}
