/*
 * A panel with an optional header button, a content object, and overlay objects that mark the
 * header and content as disabled. Expanded and disabled states are read straight from whether
 * content and contentDisabler are active, so no separate flag holds them. A header click raises
 * OnContentToggled and flips the content itself only when toggleAutomatically is set. PanelManager
 * and PanelViewer read isEnabled, visibilityPriority, isExpanded and IsCollapsible.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Oblevan.UI
{
    public class PanelBox : MonoBehaviour
    {
        /// <summary>
        /// Only read elsewhere: PanelViewer shows only panels with this set, and PanelManager
        /// counts only these when it looks for the bottommost panel.
        /// </summary>
        [Header("Settings"), SerializeField]
        public bool isEnabled;
        [SerializeField]
        private bool isSelectable;
        [SerializeField]
        private bool toggleAutomatically;
        /// <summary>
        /// PanelManager sorts panels by this value in ascending order and collapses the lowest
        /// value first when space runs out.
        /// </summary>
        [SerializeField]
        public int visibilityPriority;

        [Header("Header"), SerializeField]
        private GameObject header;
        [SerializeField]
        private Image collapsibleIcon;
        [SerializeField]
        private GameObject headerDisabler;

        [Header("Content"), SerializeField]
        private GameObject content;
        [SerializeField]
        private GameObject contentDisabler;

        private Color originalColor;
        private Color selectedColor;

        /// <summary>
        /// If this panel's content should be collapsible.
        /// </summary>
        [HideInInspector]
        public bool IsCollapsible
        {
            // Reads whether the icon is active in the hierarchy, so it returns false while the
            // whole panel is inactive.
            get
            {
                if(collapsibleIcon == null)
                {
                    return false;
                }
                return collapsibleIcon.gameObject.activeInHierarchy;
            }
        }

        private bool isHeaderless
        {
            get
            {
                return header == null;
            }
        }

        public bool isExpanded
        {
            get
            {
                return content.activeInHierarchy;
            }
        }
        public bool isDisabled
        {
            get
            {
                return contentDisabler.activeInHierarchy;
            }
        }

        public bool isSelected
        {
            get;
            private set;
        }

        public event Action<PanelBox> OnContentToggled;

        public void Awake()
        {
            if (!isHeaderless)
            {
                Button button = header.GetComponent<Button>();
                button.onClick.AddListener(delegate
                {
                    ToggleContent();
                });

                // Cached once here; SetSelected swaps the header's normalColor between these two.
                originalColor = button.colors.normalColor;
                selectedColor = button.colors.highlightedColor;

                // A header that is neither collapsible nor selectable is made non-interactable and
                // takes no clicks.
                if (!IsCollapsible && !isSelectable)
                {
                    button.interactable = false;
                }
            }

            isSelected = false;
        }

        private void ToggleContent()
        {
            if (toggleAutomatically)
            {
                if (isExpanded)
                {
                    Collapse();
                }
                else
                {
                    Expand();
                }
            }
            OnContentToggled?.Invoke(this);
        }

        public void SetVisible(bool value)
        {
            gameObject.SetActive(value);
        }

        /// <summary>
        /// Hiding the icon also makes IsCollapsible false, because IsCollapsible reads the icon's
        /// activity.
        /// </summary>
        public void SetCollapsible(bool value)
        {
            collapsibleIcon.gameObject.SetActive(value);
            header.GetComponent<Button>().interactable = value;
        }

        public void SetSelected(bool isSelected)
        {
            // Non-selectable panels ignore this call entirely, and isSelected stays false.
            if (isSelectable)
            {
                Button button = header.GetComponent<Button>();
                ColorBlock colorBlock = button.colors;
                if (isSelected)
                {
                    colorBlock.normalColor = selectedColor;
                    // Selecting always expands and deselecting always collapses, whatever
                    // toggleAutomatically is set to.
                    Expand();
                }
                else
                {
                    colorBlock.normalColor = originalColor;
                    Collapse();
                }
                button.colors = colorBlock;
                this.isSelected = isSelected;
            }
        }

        /// <summary>
        /// headerDisabler is only touched when a header exists; the content overlay is always
        /// hidden.
        /// </summary>
        public void Enable(bool showContent = true)
        {
            if (!isHeaderless)
            {
                headerDisabler.SetActive(false);
            }
            contentDisabler.SetActive(false);
            if (showContent)
            {
                Expand();
            }
        }
        /// <summary>
        /// The content stays expanded under its overlay unless hideContent is true.
        /// </summary>
        public void Disable(bool disableHeader = true, bool hideContent = false)
        {
            if (disableHeader && !isHeaderless)
            {
                headerDisabler.SetActive(true);
            }
            contentDisabler.SetActive(true);
            if (hideContent)
            {
                Collapse();
            }
        }

        public void Expand()
        {
            content.SetActive(true);
            // Flip the collapse icon if it exists and the panel is collapsible.
            if (IsCollapsible)
            {
                // A 180° turn about X flips the icon upside down; Collapse turns it back to 0.
                collapsibleIcon.transform.localRotation = Quaternion.Euler(180, 0, 0);
            }
        }
        public void Collapse()
        {
            content.SetActive(false);
            // Flip the collapse icon if it exists and the panel is collapsible.
            if (IsCollapsible)
            {
                collapsibleIcon.transform.localRotation = Quaternion.Euler(0, 0, 0);
            }
        }

        public Transform GetContentTransform()
        {
            return content.transform;
        }
    }
}
