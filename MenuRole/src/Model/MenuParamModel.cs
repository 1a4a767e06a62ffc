/*
 * One menu entry as read from the XML menu file by MenuFile, with its child entries nested
 * recursively.
 */
using System.Collections.Generic;
using MenuRole.Menu;

namespace MenuRole.Model
{
    /// <summary>
    /// 菜单文件中的一个菜单项
    /// </summary>
    public class MenuParamModel
    {
        public MenuType Type { get; set; }            //类型
        public string MenuNo { get; set; }            //编号
        public string MenuText { get; set; }          //名称
        public string WordCode { get; set; }          //多语言编码
        public int Sort { get; set; }                 //排序
        public string MenuPath { get; set; }          //组件地址
        public string IsValid { get; set; }           //是否启用 "1"/"0"
        public string RoleNo { get; set; }            //权限编号
        /// <summary>
        /// Starts as an empty list, so an entry without children never holds null.
        /// </summary>
        public List<MenuParamModel> menuParamModels { get; set; } = new List<MenuParamModel>();  //子菜单
    }
}
