/*
 * Menu item kinds; MenuFile casts each Type attribute's integer directly to this enum.
 */
namespace MenuRole.Menu
{
    /// <summary>
    /// 菜单类型
    /// </summary>
    public enum MenuType
    {
        菜单 = 0,
        窗体组件 = 1,
        类组件 = 2,
        控制 = 3,
        权限 = 100
    }
}
