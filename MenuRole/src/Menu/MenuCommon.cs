using System;
using System.IO;

namespace MenuRole.Menu
{
    /// <summary>
    /// 菜单公共设置
    /// </summary>
    public class MenuCommon
    {
        /// <summary>
        /// 菜单文件路径，默认为程序目录下的 Menu.xml
        /// </summary>
        public static string xmlFilePathMenu = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Menu.xml");
    }
}
