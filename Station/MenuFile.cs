/*
 * Loads the XML menu file once and exposes it in two forms: MenuList as nested MenuParamModel
 * entries, and Tree as TreeListViewItemModel nodes whose Name is the menu number. Each top-level
 * element under the document root becomes one entry in each list, and children follow the XML
 * nesting. Find searches the tree depth-first by menu number.
 */
using MenuRole.Menu;
using MenuRole.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Station
{
    /// <summary>
    /// 读取菜单文件：菜单列表与菜单树（节点 Name 为菜单编号）
    /// </summary>
    public class MenuFile
    {
        public List<MenuParamModel> MenuList { get; } = new List<MenuParamModel>();
        public List<TreeListViewItemModel> Tree { get; } = new List<TreeListViewItemModel>();

        public MenuFile(string path)
        {
            XmlDocument xmlDocument = new XmlDocument();
            // Load errors, such as a missing file or malformed XML, propagate to the caller.
            xmlDocument.Load(path);
            foreach (XmlElement row in xmlDocument.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                MenuList.Add(ToModel(row));
                Tree.Add(ToItem(row));
            }
        }

        /// <summary>
        /// 按编号查找节点
        /// </summary>
        public TreeListViewItemModel Find(string menuNo)
        {
            return Find(Tree, menuNo);
        }

        /// <summary>
        /// Pre-order search: each node is checked before its children and the first match wins.
        /// With duplicate numbers, the earliest node in document order is returned; if nothing
        /// matches, the result is null.
        /// </summary>
        private static TreeListViewItemModel Find(IEnumerable<TreeListViewItemModel> items, string menuNo)
        {
            foreach (TreeListViewItemModel item in items)
            {
                if (item.MenuNo == menuNo) return item;
                TreeListViewItemModel child = Find(item.Items.Cast<TreeListViewItemModel>(), menuNo);
                if (child != null) return child;
            }
            return null;
        }

        private static MenuParamModel ToModel(XmlElement row)
        {
            // GetAttribute returns an empty string for a missing attribute, and Convert.ToInt32
            // throws FormatException on that. A missing or non-numeric Type or Sort therefore
            // aborts the whole load.
            return new MenuParamModel()
            {
                Type = (MenuType)Convert.ToInt32(row.GetAttribute("Type")),
                MenuNo = row.GetAttribute("MenuNo"),
                MenuText = row.GetAttribute("MenuText"),
                WordCode = row.GetAttribute("WordCode"),
                Sort = Convert.ToInt32(row.GetAttribute("Sort")),
                MenuPath = row.GetAttribute("MenuPath"),
                IsValid = row.GetAttribute("IsValid"),
                RoleNo = row.GetAttribute("RoleNo"),
                menuParamModels = row.ChildNodes.OfType<XmlElement>().Select(ToModel).ToList()
            };
        }

        private static TreeListViewItemModel ToItem(XmlElement row)
        {
            // ToModel is reused only for the attributes. The child models it builds are discarded,
            // and the children are converted again below.
            MenuParamModel model = ToModel(row);
            TreeListViewItemModel item = new TreeListViewItemModel()
            {
                Name = model.MenuNo,
                Type = model.Type,
                MenuNo = model.MenuNo,
                MenuText = model.MenuText,
                WordCode = model.WordCode,
                Sort = model.Sort,
                MenuPath = model.MenuPath,
                IsValid = model.IsValid,
                RoleNo = model.RoleNo
            };
            foreach (XmlElement child in row.ChildNodes.OfType<XmlElement>())
            {
                item.Items.Add(ToItem(child));
            }
            return item;
        }
    }
}
