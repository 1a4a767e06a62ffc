using ComponentParts;
using MenuRole.Menu;

namespace MenuRole.Model
{
    /// <summary>
    /// 菜单树的节点，Name 为菜单编号，子节点在 Items 中
    /// </summary>
    public class TreeListViewItemModel : TreeListViewItem
    {
        public MenuType Type { get; set; }            //类型
        public string MenuNo { get; set; }            //编号
        public string MenuText { get; set; }          //名称
        public string WordCode { get; set; }          //多语言编码
        public int Sort { get; set; }                 //排序
        public string MenuPath { get; set; }          //组件地址
        public string IsValid { get; set; }           //是否启用 "1"/"0"
        /// <summary>
        /// Defaults to "". ToItem overwrites it with the attribute value, which GetAttribute
        /// returns as "" when the attribute is absent.
        /// </summary>
        public string RoleNo { get; set; } = "";      //权限编号
    }
}
