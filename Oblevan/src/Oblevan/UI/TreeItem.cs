/*
 * A node of a collapsible UI tree that shows a label, an optional delete button and a visibility
 * toggle, and creates its children from the same prefab inside childContainer. Each item tracks
 * its own IsVisible, but what is drawn also depends on its ancestors. Hiding an item greys out and
 * disables its whole subtree; showing it restores the direct children and recurses into those
 * still marked visible. VisibilityToggled reports these changes, and Deleted passes the item's
 * Name out when its delete button is clicked.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Oblevan.UI
{
    public class TreeItem : MonoBehaviour
    {
        [Header("UI Elements")]
        [SerializeField] private Button header;
        [SerializeField] private GameObject childContainer;
        [SerializeField] private GameObject divider;
        [SerializeField] private LayoutElement indenter;

        [Header("UI Objects")]
        [SerializeField] private Image collapsibleIcon;
        [SerializeField] private TextMeshProUGUI textHeader;
        [SerializeField] private Button deleteButton;
        [SerializeField] private Button visibilityToggle;

        [Header("Colors")]
        [SerializeField] private Color32 primaryColor;
        [SerializeField] private Color32 secondaryColor;

        public event Action<bool> VisibilityToggled;
        public event Action<string> Deleted;

        public string Name { get; private set; }
        public ItemType Type { get; private set; }
        public int TreeLevel { get; private set; }
        private TreeItem ParentItem { get; set; }
        private List<TreeItem> childItems = new List<TreeItem>();
        /// <summary>
        /// There is no separate flag: expanded simply means childContainer is active.
        /// </summary>
        private bool IsExpanded => childContainer.activeSelf;
        private TreeItem treeItemPrefab;
        public bool IsVisible { get; private set; }

        public void Awake()
        {
            visibilityToggle.onClick.AddListener(() => OnVisibilityToggled());
        }

        /// <summary>
        /// Must run right after instantiation, and it also renames the GameObject. The header stays
        /// non-clickable and the arrow stays hidden until AddChildItem adds a first child.
        /// </summary>
        public void Initialize(TreeItem prefab, string itemName, ItemType itemType, int treeLevel, TreeItem parentItem, Func<string, string> prettifyFunc = null, bool isVisible = true, bool isDeletable = false)
        {
            name = itemName;

            header.interactable = false;
            header.onClick.AddListener(() => OnHeaderClicked());
            collapsibleIcon.enabled = false;

            treeItemPrefab = prefab;
            Name = itemName;
            Type = itemType;
            TreeLevel = treeLevel;
            ParentItem = parentItem;
            IsVisible = isVisible;
            // This runs before AddChildItem puts the item into its parent's list. So when Hide
            // decides whether to dim the parent's label, it checks only the siblings already in
            // that list.
            if (IsVisible == true)
                Show();
            else
                Hide();
            // prettifyFunc changes only the displayed text; Name keeps the raw name that lookups
            // and the Deleted event use.
            if (prettifyFunc != null)
                itemName = prettifyFunc(itemName);
            textHeader.text = itemName.ToUpper();
            indenter.preferredWidth = 10 + 12 * (treeLevel - 1);

            if (treeLevel > 1)
            {                
                var colors = header.colors;
                colors.normalColor = secondaryColor;
                colors.disabledColor = secondaryColor;
                header.colors = colors;
                divider.GetComponent<Image>().color = primaryColor;
            }

            if (isDeletable == true)
            {
                deleteButton.gameObject.SetActive(true);
                deleteButton.onClick.AddListener(() => Deleted?.Invoke(Name));
            }                
            else
                deleteButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// Creates the child from this item's prefab, one level deeper, with this item as its
        /// parent. The first child makes the header clickable so the item can expand. SetParent
        /// with false keeps the child's local transform values under the container.
        /// </summary>
        public TreeItem AddChildItem(string childName, ItemType childType, Func<string, string> prettifyFunc = null, bool isVisible = true, bool isDeletable = false)
        {
            if (childItems.Count == 0)
            {
                header.interactable = true;
                collapsibleIcon.enabled = true;
            }

            var childItem = Instantiate(treeItemPrefab);
            childItem.Initialize(treeItemPrefab, childName, childType, TreeLevel + 1, this, prettifyFunc, isVisible, isDeletable);
            childItem.gameObject.transform.SetParent(childContainer.transform, false);
            childItems.Add(childItem);
            return childItem;
        }

        /// <summary>
        /// Removes the first direct child whose Name matches exactly, and does nothing for an
        /// unknown name. Removing the last child makes the header non-clickable again.
        /// </summary>
        public void DeleteChildItem(string childName)
        {
            var childItem = childItems.Find(x => x.Name.Equals(childName));
            if (childItem == null)
                return;
            childItems.Remove(childItem);
            Destroy(childItem.gameObject);

            if (childItems.Count == 0)
            {
                header.interactable = false;
                collapsibleIcon.enabled = false;
            }
        }

        /// <summary>
        /// Searches direct children only and returns the first match, or null. It matches against
        /// Name, not the displayed text.
        /// </summary>
        public TreeItem GetChildItem(string childName, SearchType searchType = SearchType.Equals)
        {
            switch (searchType)
            {
                case SearchType.StartsWith:
                    return childItems.Find(x => x.Name.StartsWith(childName));

                case SearchType.EndsWith:
                    return childItems.Find(x => x.Name.EndsWith(childName));

                case SearchType.Equals:
                default:
                    return childItems.Find(x => x.Name.Equals(childName));
            }
        }

        private void OnHeaderClicked()
        {
            if (IsExpanded)
                Collapse();
            else
                Expand();
        }

        /// <summary>
        /// Inverts IsVisible before calling Show or Hide, because Hide reads the sibling flags,
        /// then reports the new state. Show uses its default of visible ancestors, since a hidden
        /// ancestor disables this toggle through HideChildItems.
        /// </summary>
        private void OnVisibilityToggled()
        {
            if (IsVisible == true)
            {
                IsVisible = !IsVisible;
                Hide();
            }                
            else
            {
                IsVisible = !IsVisible;
                Show();
            }
            VisibilityToggled?.Invoke(IsVisible);
        }

        /// <summary>
        /// Colours encode state: white is visible with visible ancestors, half-alpha white is
        /// hidden with visible ancestors, 0.75 grey is visible under a hidden ancestor, and 0.5
        /// grey is hidden under one. With visible ancestors, this re-enables the direct children's
        /// controls; for each child still marked visible, it raises that child's
        /// VisibilityToggled(true) and recurses. With a hidden ancestor, it only recolours this
        /// item and its direct children.
        /// </summary>
        private void Show(bool areParentItemsVisible = true)
        {
            if (areParentItemsVisible == true)
                SetObjectsColor(Color.white);
            else
                SetObjectsColor(new Color(0.75f, 0.75f, 0.75f, 0.5f));

            if (childItems != null)
            {
                if (areParentItemsVisible == true)
                {
                    foreach(var item in childItems)
                    {
                        item.header.interactable = true;
                        item.deleteButton.interactable = true;
                        item.visibilityToggle.interactable = true;

                        if (item.IsVisible == true)
                        {
                            item.VisibilityToggled?.Invoke(true);
                            item.SetObjectsColor(Color.white);
                            item.Show();
                        }
                        else
                            item.SetObjectsColor(new Color(1, 1, 1, 0.5f));
                    }
                }
                else
                {
                    foreach (var item in childItems)
                    {
                        if (item.IsVisible == true)
                            item.SetObjectsColor(new Color(0.75f, 0.75f, 0.75f, 0.5f));
                        else
                            item.SetObjectsColor(new Color(0.5f, 0.5f, 0.5f, 0.5f));
                    }
                }
            }

            // Restores the parent's label, which Hide may have dimmed when none of the parent's
            // children was visible.
            if (ParentItem != null && ParentItem.IsVisible == true)
                ParentItem.SetHeaderColor(Color.white);
        }        

        /// <summary>
        /// Expects IsVisible to be false already. It disables the whole subtree, then dims the
        /// parent's label only if none of the parent's children is still visible.
        /// </summary>
        private void Hide()
        {
            SetObjectsColor(new Color(1, 1, 1, 0.5f));
            HideChildItems();
            if (ParentItem != null)
            {
                foreach (var item in ParentItem.childItems)
                {
                    if (item.IsVisible == true)
                        return;
                }
                ParentItem.SetHeaderColor(new Color(1, 1, 1, 0.5f));
            }
        }

        /// <summary>
        /// Recurses through every descendant, raising VisibilityToggled(false) even for those
        /// already hidden and disabling their controls. Only Show with visible ancestors enables
        /// those controls again.
        /// </summary>
        private void HideChildItems()
        {
            foreach (var item in childItems)
            {
                item.VisibilityToggled?.Invoke(false);
                item.header.interactable = false;
                item.deleteButton.interactable = false;
                item.visibilityToggle.interactable = false;

                if (item.IsVisible == true)
                    item.SetObjectsColor(new Color(0.75f, 0.75f, 0.75f, 0.5f));
                else
                    item.SetObjectsColor(new Color(0.5f, 0.5f, 0.5f, 0.5f));
                item.HideChildItems();
            }
        }

        public void Expand()
        {
            childContainer.SetActive(true);
            collapsibleIcon.transform.localRotation = Quaternion.Euler(180f, 0f, 0f);
        }

        public void Collapse()
        {
            childContainer.SetActive(false);
            collapsibleIcon.transform.localRotation = Quaternion.Euler(0f, 0f, 0f);
        }

        /// <summary>
        /// Walks the subtree depth first and applies the state to items of the given type. Each
        /// parent is handled before its children, so a child's AreParentItemsVisible sees the
        /// updated flags. Turning an item on raises VisibilityToggled(true) only when its ancestors
        /// are visible; turning it off always raises false.
        /// </summary>
        public void SetVisibilityByType(ItemType type, bool visible)
        {
            if (Type == type)
            {
                if (visible == true)
                {                    
                    var parentItemsVisible = AreParentItemsVisible();
                    IsVisible = true;
                    Show(parentItemsVisible);
                    if (parentItemsVisible == true)
                        VisibilityToggled?.Invoke(true);
                }                    
                else
                {
                    IsVisible = false;
                    Hide();
                    VisibilityToggled?.Invoke(false);
                }
            }

            if (childItems != null)
                foreach (var item in childItems)
                    item.SetVisibilityByType(type, visible);
        }

        private void SetObjectsColor(Color color)
        {
            visibilityToggle.image.color = color;
            deleteButton.image.color = color;
            textHeader.color = color;
            collapsibleIcon.color = color;
        }

        private void SetHeaderColor(Color color)
        {
            textHeader.color = color;
        }

        /// <summary>
        /// Returns true for a root; otherwise it returns true only if every ancestor up to the root
        /// has IsVisible set. The item itself is not checked.
        /// </summary>
        private bool AreParentItemsVisible()
        {
            if (ParentItem != null)
            {
                var parentItem = ParentItem;
                while (parentItem != null)
                {
                    if (parentItem.IsVisible == true)
                        parentItem = parentItem.ParentItem;
                    else
                        return false;
                }
                return true;
            }
            else
                return true;
        }
    }
}
