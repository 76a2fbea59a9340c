namespace Oblevan.UI
{
    /// <summary>
    /// Plain data for one row of the tree view; TreeLevel sets its indentation.
    /// </summary>
    public class TreeItemInformation
    {
        /// <summary>
        /// Name given to the tree object
        /// </summary>
        public string Name;
        /// <summary>
        /// Type of the tree item
        /// </summary>
        public ItemType Type;
        /// <summary>
        /// Indented level of the object in the FilterView
        /// </summary>
        public int TreeLevel;
    }
}
