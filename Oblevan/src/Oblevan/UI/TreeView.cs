/*
 * Holds the top-level TreeItems of a tree, creating them from a prefab as level-1 roots and
 * removing them by Name. Children are managed by the items themselves.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System;

namespace Oblevan.UI
{
    public class TreeView : MonoBehaviour
    {
        [SerializeField] private TreeItem treeItemPrefab;
        private List<TreeItem> items = new List<TreeItem>();                

        public TreeItem AddItem(string itemName, ItemType itemType, Func<string, string> prettifyFunc = null, bool isVisible = true, bool isDeletable = false)
        {
            var treeItem = Instantiate(treeItemPrefab);
            treeItem.Initialize(treeItemPrefab, itemName, itemType, 1, null, prettifyFunc, isVisible, isDeletable);
            treeItem.gameObject.transform.SetParent(transform, false);
            // Lets a root's delete button remove that root from this list and destroy it.
            treeItem.Deleted += DeleteItem;
            items.Add(treeItem);
            return treeItem;
        }

        public void DeleteItem(string itemName)
        {
            var item = items.Find(x => x.Name.Equals(itemName));
            if (item == null)
                return;
            items.Remove(item);
            Destroy(item.gameObject);
        }

        /// <summary>
        /// Destroy doesn't modify the list, so every GameObject is queued for destruction in the
        /// loop and the list is cleared afterwards.
        /// </summary>
        public void DeleteAllItems()
        {
            foreach (var item in items)
                Destroy(item.gameObject);
            items.Clear();
        }

        /// <summary>
        /// Looks only at the roots, not at their children.
        /// </summary>
        public TreeItem GetItem(string itemName)
        {
            return items.Find(x => x.Name == itemName);
        }

        public void SetItemTypeVisibility(ItemType type, bool value)
        {
            foreach(var item in items)
                item.SetVisibilityByType(type, value);
        }
    }
}
