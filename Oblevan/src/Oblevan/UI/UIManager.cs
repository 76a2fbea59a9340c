/*
 * Controls the tab bar. Awake registers each TabButton found under tabPanel against its view,
 * numbers the views and starts with every tab hidden. Start selects the first tab passed to
 * SetStartupTabs and shows the buttons of the rest. Only one tab is selected at a time, and its
 * panels are handed to PanelViewer.
 */
using UnityEngine;

namespace Oblevan.UI
{
    public class UIManager : MonoBehaviour
    {
        [Header("Panel Containers")]
        [SerializeField] private GameObject menuPanel;
        [SerializeField] private GameObject tabPanel;

        [Header("Settings")]
        [SerializeField] private bool hideMenuPanelsOnStart;

        private PanelViewer panelViewer;
        private ITabView selectedTab;
        private System.Collections.Generic.Dictionary<ITabView, TabButton> tabButtons
            = new System.Collections.Generic.Dictionary<ITabView, TabButton>();
        private ITabView[] startupTabs = new ITabView[0];

        public void Awake()
        {
            panelViewer = new PanelViewer();

            // GetComponentsInChildren skips inactive objects by default, so only buttons that are
            // active at this point get registered, and viewIndex counts from 1 in that order. If
            // two buttons share a view, Dictionary.Add throws.
            var tabs = tabPanel.GetComponentsInChildren<TabButton>();            
            StatusDisplay.SetViewCount(tabs.Length);

            int i = 1;
            foreach (var button in tabs)
            {
                button.onClick.AddListener(() => SetActiveTab(button.view));
                tabButtons.Add(button.view, button);
                button.view.viewIndex = i++;
            }

            // The loop variable shadows the menuPanel field, hence this.menuPanel. Only PanelBoxes
            // whose direct parent is the menu container are hidden, not nested ones.
            if (hideMenuPanelsOnStart)
                foreach (var menuPanel in menuPanel.GetComponentsInChildren<PanelBox>())
                    if (menuPanel.transform.parent.gameObject == this.menuPanel)
                        menuPanel.SetVisible(false);

            foreach (var tabButton in tabButtons.Values)
            {
                tabButton.gameObject.SetActive(false);
                tabButton.view.SetVisible(false);                
            }
        }

        /// <summary>
        /// SetStartupTabs must be called before Start runs; with the default empty array, no tab is
        /// selected.
        /// </summary>
        private void Start()
        {
            bool firstTab = true;
            foreach(var tab in startupTabs)
            {
                if (firstTab == true)
                {
                    SetActiveTab(tab);
                    firstTab = false;
                }
                else
                    ActivateTab(tab);
            }
        }

        /// <summary>
        /// Selecting an unregistered tab throws KeyNotFoundException, and re-selecting the current
        /// tab does nothing. The new tab is shown before the previous one is deselected and hidden.
        /// </summary>
        public void SetActiveTab(ITabView tab)
        {
            if (tab != selectedTab)
            {
                if (!tabButtons[tab].gameObject.activeInHierarchy)
                    tabButtons[tab].gameObject.SetActive(true);

                tabButtons[tab].OnSelectTab();
                panelViewer.SetPanels(tab.GetPanels());
                tab.SetVisible(true);
                if (selectedTab != null)
                {
                    tabButtons[selectedTab].OnDeselectTab();
                    selectedTab.SetVisible(false);
                }
                selectedTab = tab;
            }
        }

        public void SetStartupTabs(ITabView[] tabs)
        {
            startupTabs = tabs;
        }

        /// <summary>
        /// Activate and Deactivate show or hide the button itself, while Disable and Enable only
        /// change whether it can be clicked.
        /// </summary>
        public void ActivateTab(ITabView tab)
        {
            tabButtons[tab].gameObject.SetActive(true);
        }

        public void DeactivateTab(ITabView tab)
        {
            tabButtons[tab].gameObject.SetActive(false);
        }

        public void DisableTab(ITabView tab)
        {
            tabButtons[tab].interactable = false;
        }

        public void EnableTab(ITabView tab)
        {
            tabButtons[tab].interactable = true;
        }
    }
}
