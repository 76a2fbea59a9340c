/*
 * Builds small UI scenes in code and drives them through console commands to check how tabs,
 * panels, the dropdown, tree items and notifications behave. Load registers a builder for a scene
 * name, loads that scene and runs the player once, so the built objects exist before a test
 * touches them. Builders create roots and children and set private fields by name through
 * Player.Set. TestView is a minimal tab view whose visibility is its GameObject's active state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblevan.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Oblevan.Tests
{
    /// <summary>A tab's view that shows itself as its GameObject.</summary>
    public class TestView : MonoBehaviour, ITabView
    {
        public int viewIndex { get; set; }
        public PanelBox[] GetPanels() => new PanelBox[0];
        /// <summary>
        /// Hiding deactivates the whole GameObject, which the tab test sees as the view vanishing
        /// from the listing.
        /// </summary>
        public void SetVisible(bool value) => gameObject.SetActive(value);
    }

    [Collection("Player")]
    public class UiRulesTests
    {
        static void Load(string scene, Action build)
        {
            // The builder is tied to the scene name; one Play.Run afterwards lets the load
            // complete before the test goes on.
            Player.RegisterScene(scene, build);
            SceneManager.LoadScene(scene);
            Play.Run();
        }

        [Fact]
        public void ClickingATabShowsOnlyItsView()
        {
            Load("Tabs", () =>
            {
                Player.Child<TextMeshProUGUI>(Player.Root<StatusDisplay>("Status"), "Text");
                RectTransform tabs = Player.Root<RectTransform>("Tabs");
                var views = new ITabView[2];
                for (int i = 0; i < 2; i++)
                {
                    views[i] = Player.Root<TestView>("View" + (i + 1));
                    // Each tab button's private _view is set to its view's GameObject, the link a
                    // click follows.
                    Player.Set(Player.Child<TabButton>(tabs, "Tab" + (i + 1)), "_view", ((TestView)views[i]).gameObject);
                }
                UIManager ui = Player.Root<UIManager>("UI");
                Player.Set(ui, "tabPanel", tabs.gameObject);
                // The startup tabs show the first view, as the listing of View1 below confirms.
                ui.SetStartupTabs(views);
            });
            Assert.Contains("View1  [TestView]", Play.Run("list View1"));

            // After the second tab is clicked, the listing has View2 and no View1, so only one
            // view shows at a time.
            string listed = Play.Run("click Tabs/Tab2", "list");
            Assert.Contains("View2", listed);
            Assert.DoesNotContain("View1", listed);
        }

        [Fact]
        public void SelectingAPanelDeselectsTheOther()
        {
            var boxes = new PanelBox[2];
            Load("Panels", () =>
            {
                for (int i = 0; i < 2; i++)
                {
                    boxes[i] = Player.Root<PanelBox>("Panel" + i);
                    Player.Set(boxes[i], "isSelectable", true);
                    Player.Set(boxes[i], "header", Player.Child<Button>(boxes[i], "header").gameObject);
                }
            });
            // Selecting a second panel through the same manager deselects and collapses the first,
            // and leaves the second selected and expanded.
            var manager = new PanelManager();
            manager.SelectPanel(boxes[0]);
            manager.SelectPanel(boxes[1]);

            Assert.False(boxes[0].isSelected);
            Assert.False(boxes[0].isExpanded);
            Assert.True(boxes[1].isSelected);
            Assert.True(boxes[1].isExpanded);
        }

        [Fact]
        public void PickingTheSelectedValueAgainClearsIt()
        {
            CustomDropdown dropdown = null;
            Load("Dropdown", () =>
            {
                Player.Root<EventSystem>("EventSystem");
                dropdown = Player.Root<CustomDropdown>("Dropdown");
                Player.Child<RectTransform>(Player.Child<Button>(dropdown, "Label"), "Icon");
                // The value list starts inactive; valuesPerColumn and the value prefab set how
                // SetValues lays out its buttons.
                Player.Child<HorizontalLayoutGroup>(dropdown, "Content").gameObject.SetActive(false);
                Player.Set(dropdown, "valuesPerColumn", 4);
                Player.Set(dropdown, "valuePrefab", Player.Prefab<Button>("Value").gameObject);
            });
            dropdown.SetValues(new List<string> { "Alpha", "Beta", "Gamma" });
            Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }, dropdown.GetValues().Select(v => v.name));

            string picked = Play.Run("pick Dropdown Beta", "list Dropdown/Label/Text");
            // The selected index counts from 1, with 0 meaning none: Beta, the second value, gives
            // 2, and clearing below gives 0. The label keeps the value's text while its TMP text
            // shows it in capitals.
            Assert.Equal(2, dropdown.GetSelectedValueIndex());
            Assert.Equal("Beta", dropdown.GetLabelText());
            Assert.Equal("Dropdown/Label/Text  text \"BETA\"", picked.Trim());

            // Picking the value that is already selected clears the selection.
            Play.Run("pick Dropdown Beta");
            Assert.Null(dropdown.GetSelectedValue());
            Assert.Equal(0, dropdown.GetSelectedValueIndex());
        }

        [Fact]
        public void HidingAnItemLocksItsChildrenAndShowingRestoresThem()
        {
            TreeView tree = null;
            Load("Tree", () =>
            {
                tree = Player.Root<TreeView>("Tree");
                TreeItem prefab = Player.Prefab<TreeItem>("Item");
                Player.Set(prefab, "divider", Player.Child<Image>(prefab, "divider").gameObject);
                Player.Set(tree, "treeItemPrefab", prefab);
            });
            TreeItem bone = tree.AddItem("Bone", ItemType.AnalyzedObject);
            TreeItem axis = bone.AddChildItem("Axis", ItemType.Axis);
            bool? axisShown = null;
            // The handler records the last visibility the axis was told about.
            axis.VisibilityToggled += shown => axisShown = shown;

            // Hiding the bone leaves the axis's own IsVisible true, but raises its event with
            // false and makes its toggle non-interactable. Showing the bone again raises the event
            // with true.
            string hidden = Play.Run("click Tree/Bone/visibilityToggle", "list Tree/Bone/childContainer/Axis/visibilityToggle");
            Assert.False(bone.IsVisible);
            Assert.True(axis.IsVisible);
            Assert.False(axisShown);
            Assert.EndsWith("button (not interactable)", Play.Line(hidden, "Tree/Bone/childContainer/Axis/visibilityToggle"));

            Play.Run("click Tree/Bone/visibilityToggle");
            Assert.True(axisShown);
        }

        [Fact]
        public void NotificationFillsItsArgumentsAndIsShownOnce()
        {
            Program.RegisterScenes(Launcher.CustomerProduct());
            SceneManager.LoadScene(Launcher.SceneName);
            Play.Run();
            // The same notification with the same argument is issued again after a frame, then
            // once with a different argument. Only two texts appear, so the repeat is dropped, and
            // each argument is filled in and shown in capitals.
            NotificationUtility.IssueInformation("InvalidDICOMPath", new[] { "/scans/a" });
            Play.Run("frames 1");
            NotificationUtility.IssueInformation("InvalidDICOMPath", new[] { "/scans/a" });
            NotificationUtility.IssueInformation("InvalidDICOMPath", new[] { "/scans/b" });

            // Only the display text lines are kept from the listing.
            string[] texts = Play.Run("frames 1", "list Canvas/Notifications").Split('\n').Where(l => l.Contains("/displayText")).ToArray();
            Assert.Equal(2, texts.Length);
            Assert.EndsWith("text \"NO DICOM IMAGES WERE FOUND IN /SCANS/A\"", texts[0].Trim());
            Assert.EndsWith("text \"NO DICOM IMAGES WERE FOUND IN /SCANS/B\"", texts[1].Trim());
        }
    }
}
