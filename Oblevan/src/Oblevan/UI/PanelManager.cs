/*
 * Keeps a column of panels clear of the object named ExitPanel. It collapses expanded, collapsible
 * panels in ascending visibilityPriority until the bottommost enabled panel no longer overlaps
 * that object, and it tracks at most one selected panel. AssignPanels must run before either
 * AutoMinimizePanels, because it finds ExitPanel and builds the sorted list.
 * Canvas.ForceUpdateCanvases runs before each measurement so that rect positions and sizes reflect
 * the last collapse.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

namespace Oblevan.UI
{
    public class PanelManager
    {
        private PanelBox selectedPanel;

        private List<PanelBox> collapsiblePanels = new();
        private RectTransform exitPanel = null;

        public void AssignPanels(PanelBox[] panels)
        {
            if(exitPanel == null)
            {
                // Found by name once and kept across later calls.
                exitPanel = GameObject.Find("ExitPanel").GetComponent<RectTransform>();
            }
            
            collapsiblePanels.Clear();
            // OfType drops null entries, and the sort is ascending; for example, priorities 3, 1,
            // 2 become 1, 2, 3, so the panel with priority 1 is collapsed first.
            collapsiblePanels = panels.OfType<PanelBox>().ToList();
            collapsiblePanels.Sort((x, y) => x.visibilityPriority.CompareTo(y.visibilityPriority));
        }

        /// <summary>
        /// Returns the first panel in sorted order that is expanded and collapsible, that is, the
        /// one with the lowest visibilityPriority, or null when none qualifies.
        /// </summary>
        private PanelBox GetLowestPriorityPanel()
        {
            foreach (var panel in collapsiblePanels)
            {
                if (panel.isExpanded && panel.IsCollapsible)
                {
                    return panel;
                }
            }
            return null;
        }
        private PanelBox GetLowestPriorityPanel(PanelBox excludedPanel)
        {
            foreach (var panel in collapsiblePanels)
            {
                if (panel.isExpanded && panel.IsCollapsible && panel != excludedPanel)
                {
                    return panel;
                }
            }
            return null;
        }

        /// <summary>
        /// Picks the enabled panel with the highest sibling index, which is the lowest one in a
        /// top-to-bottom layout, and returns null when no panel is enabled.
        /// </summary>
        private RectTransform GetBottommostPanelRect()
        {
            PanelBox result = null;
            int maxY = -1;

            foreach (PanelBox panelBox in collapsiblePanels)
            {
                if (panelBox.isEnabled && panelBox.transform.GetSiblingIndex() > maxY)
                {
                    result = panelBox;
                    maxY = panelBox.transform.GetSiblingIndex();
                }
            }

            if (result != null)
            {
                return result.GetComponent<RectTransform>();
            }
            return null;
        }

        public void AutoMinimizePanels()
        {
            Canvas.ForceUpdateCanvases();
            RectTransform bottommostPanelRect = GetBottommostPanelRect();
            // The negative height makes the rect run downward from the panel's position. For
            // example, y 500 and height 200 cover y 300 to 500, and Overlaps accepts this because
            // allowInverse is true.
            Rect bottommostPanelBounds = new Rect(
                bottommostPanelRect.position.x,
                bottommostPanelRect.position.y,
                bottommostPanelRect.rect.width,
                -bottommostPanelRect.rect.height
            );

            Rect exitPanelBounds = new Rect(
                exitPanel.position.x,
                exitPanel.position.y,
                exitPanel.rect.width,
                exitPanel.rect.height
            );

            // The bounds are rebuilt after each collapse because the layout moves the bottommost
            // panel up. The loop stops once there is no overlap or nothing is left to collapse.
            while (bottommostPanelBounds.Overlaps(exitPanelBounds, true))
            {
                PanelBox panelToCollapse = GetLowestPriorityPanel();
                if (panelToCollapse == null)
                {
                    break;
                }

                panelToCollapse.Collapse();
                Canvas.ForceUpdateCanvases();

                bottommostPanelBounds = new Rect(
                    bottommostPanelRect.position.x,
                    bottommostPanelRect.position.y,
                    bottommostPanelRect.rect.width,
                    -bottommostPanelRect.rect.height
                );
            }
        }
        /// <summary>
        /// Same loop, but it runs only when clickedPanel is now expanded and never collapses
        /// clickedPanel itself, so the panel just opened stays open.
        /// </summary>
        public void AutoMinimizePanels(PanelBox clickedPanel)
        {
            if (clickedPanel.isExpanded)
            {
                Canvas.ForceUpdateCanvases();
                RectTransform bottommostPanelRect = GetBottommostPanelRect();
                Rect bottommostPanelBounds = new Rect(
                    bottommostPanelRect.position.x,
                    bottommostPanelRect.position.y,
                    bottommostPanelRect.rect.width,
                    -bottommostPanelRect.rect.height
                );

                Rect exitPanelBounds = new Rect(
                    exitPanel.position.x,
                    exitPanel.position.y,
                    exitPanel.rect.width,
                    exitPanel.rect.height
                );

                while (bottommostPanelBounds.Overlaps(exitPanelBounds, true))
                {
                    PanelBox panelToCollapse = GetLowestPriorityPanel(clickedPanel);
                    if (panelToCollapse == null)
                    {
                        break;
                    }

                    panelToCollapse.Collapse();
                    Canvas.ForceUpdateCanvases();

                    bottommostPanelBounds = new Rect(
                        bottommostPanelRect.position.x,
                        bottommostPanelRect.position.y,
                        bottommostPanelRect.rect.width,
                        -bottommostPanelRect.rect.height
                    );
                }
            }
        }

        /// <summary>
        /// Selecting a different panel deselects, and so collapses, the previous one first;
        /// selecting the same panel again does nothing.
        /// </summary>
        public void SelectPanel(PanelBox panel)
        {
            if (panel != selectedPanel)
            {
                Clear();
                panel.SetSelected(true);

                selectedPanel = panel;
            }
        }

        public void Clear()
        {
            if (selectedPanel != null)
            {
                selectedPanel.SetSelected(false);
                selectedPanel = null;
            }
        }
    }
}
