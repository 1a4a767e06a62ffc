/*
 * Tree nodes whose child collection sets each added child's Parent to the collection's owner.
 */
using System.Collections.Generic;

namespace ComponentParts
{
    /// <summary>
    /// 树形列表的节点
    /// </summary>
    public class TreeListViewItem
    {
        public string Name { get; set; } = "";
        public TreeListViewItem Parent { get; internal set; }
        public TreeListViewItemCollection Items { get; }

        public TreeListViewItem()
        {
            Items = new TreeListViewItemCollection(this);
        }
    }

    /// <summary>
    /// 子节点集合，Add 时设置子节点的 Parent
    /// </summary>
    public class TreeListViewItemCollection : List<TreeListViewItem>
    {
        private readonly TreeListViewItem owner;

        public TreeListViewItemCollection(TreeListViewItem owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// This hides List.Add instead of overriding it, so Parent is set only when Add is called
        /// through this collection type. Insert, AddRange, or a call through a
        /// List&lt;TreeListViewItem&gt; reference leaves Parent unchanged.
        /// </summary>
        public new void Add(TreeListViewItem item)
        {
            item.Parent = owner;
            base.Add(item);
        }
    }
}
