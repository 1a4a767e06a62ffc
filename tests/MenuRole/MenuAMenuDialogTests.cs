/*
 * Runs the frm_MenuAMenu dialog against a real XML menu file in the temp folder. Load writes the
 * rows, points the static MenuCommon.xmlFilePathMenu at the file and parses it with
 * Station.MenuFile. Run then opens the form on one row in "add" or "edit" mode, lets the test fill
 * the form's private controls (reached by reflection through Get), clicks btnSave and returns the
 * text of any message box. Afterwards the tests reread the file with LINQ to XML to check the
 * saved row, its parent and its exact attributes, or compare raw bytes to show that a refused save
 * wrote nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using MenuRole.Forms;
using MenuRole.Menu;
using MenuRole.Model;
using Xunit;

/// <summary>
/// frm_MenuAMenu 对话框：打开、填写、确定，再读回菜单文件
/// </summary>
public class MenuAMenuDialogTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test works on its own file, which
    /// Dispose deletes.
    /// </summary>
    readonly string path = Path.Combine(Path.GetTempPath(), "menu_" + Guid.NewGuid().ToString("N") + ".xml");
    Station.MenuFile menu;

    /// <summary>
    /// Builds one Row with all eight attributes in a fixed order, and kids is nested inside as
    /// child rows. Text, word code and path come from the number, so Row("M02", 3) has MenuText
    /// "TM02", WordCode "WM02" and MenuPath "PM02".
    /// </summary>
    static string Row(string no, int type, string role = "", string kids = "") =>
        $"<Row MenuNo=\"{no}\" RoleNo=\"{role}\" MenuText=\"T{no}\" WordCode=\"W{no}\" Sort=\"1\" IsValid=\"1\" Type=\"{type}\" MenuPath=\"P{no}\">{kids}</Row>";

    // M01 菜单 { M0107, M0101 窗体组件 { M010101 R01, M010102 R02 } }, M02 控制
    static readonly string Default = Row("M01", 0, "", Row("M0107", 0) + Row("M0101", 1, "", Row("M010101", 100, "R01") + Row("M010102", 100, "R02"))) + Row("M02", 3);

    public void Dispose() => File.Delete(path);

    // 写菜单文件，并像程序一样读出列表和树
    void Load(string rows)
    {
        File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?><Menu>" + rows + "</Menu>");
        MenuCommon.xmlFilePathMenu = path;
        menu = new Station.MenuFile(path);
    }

    // 打开对话框（Load 执行），fill 填写控件，点确定；返回显示的消息（没有则 null）
    string Run(string act, string menuNo, Action<frm_MenuAMenu> fill)
    {
        // The form gets the full parsed list, the row chosen by number and the mode. Show runs its
        // Load handler before fill, so the defaults the form fills in are already there when the
        // test reads them.
        using (var f = new frm_MenuAMenu(menu.MenuList, menu.Find(menuNo), act))
        {
            f.Show();
            fill(f);
            string text = null;
            // A WinForms timer ticks through this thread's message loop, so it can fire while a
            // box raised inside PerformClick runs its own loop. The tick reads the box's private
            // msgbox_text and closes the box, so the click can return.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (Form m in Application.OpenForms.Cast<Form>().Where(x => x.GetType().Name == "MessageBoxForm").ToList())
                {
                    text = (string)m.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m);
                    m.Close();
                }
            };
            timer.Start();
            Get<Button>(f, "btnSave").PerformClick();
            timer.Dispose();
            // A save that shows no message must leave DialogResult OK. A refused save leaves it
            // None, so the form would stay open.
            Assert.Equal(text == null ? DialogResult.OK : DialogResult.None, f.DialogResult);
            f.Close();
            return text;
        }
    }

    /// <summary>
    /// GetField returns null for an unknown name, so a misspelled control name ends in a
    /// NullReferenceException rather than a failed assertion.
    /// </summary>
    static T Get<T>(frm_MenuAMenu f, string name) =>
        (T)typeof(frm_MenuAMenu).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);

    /// <summary>
    /// A null number keeps what the form put in txtMenuNo, as for a child row or an edit. The word
    /// code and path are always "WC" and "NS.Form", which the expected attribute strings repeat.
    /// </summary>
    static void Set(frm_MenuAMenu f, string no, string role, string text, string sort, bool valid = true)
    {
        if (no != null) Get<TextBox>(f, "txtMenuNo").Text = no;
        Get<TextBox>(f, "txtRoleNo").Text = role;
        Get<TextBox>(f, "txtMenuText").Text = text;
        Get<TextBox>(f, "txtWordCode").Text = "WC";
        Get<TextBox>(f, "txtSort").Text = sort;
        Get<TextBox>(f, "txtMenuPath").Text = "NS.Form";
        Get<CheckBox>(f, "ckbIsValid").Checked = valid;
    }

    static string Types(frm_MenuAMenu f) =>
        string.Join(",", Get<ComboBox>(f, "cbxType").Items.Cast<KeyValuePair<string, string>>().Select(p => p.Key));

    /// <summary>
    /// Single also fails when a number is missing or appears twice, so each lookup also checks that
    /// the number is unique in the file.
    /// </summary>
    XElement Find(string no) => XElement.Load(path).Descendants("Row").Single(r => (string)r.Attribute("MenuNo") == no);

    static string Attrs(XElement r) => string.Join(";", r.Attributes().Select(a => a.Name + "=" + a.Value));

    /// <summary>
    /// Under M01 (type 0) the next number is M0108, one past the highest sibling M0107 even though
    /// M0101 is listed last, and all four types are free. Under M0101 (type 1) only type 100 is
    /// offered and the combo is locked. Under M02 (type 3), which has no children, numbering starts
    /// at M0201.
    /// </summary>
    [Theory]
    [InlineData("M01", "M0108", "0,1,2,3", true, "1")]
    [InlineData("M0101", "M010103", "100", false, "100")]
    [InlineData("M02", "M0201", "3,100", true, "100")]
    public void AddChild_NumbersFromSiblings_TypesFollowParent_SavesNestedRow(string parent, string no, string types, bool typeFree, string type)
    {
        Load(Default);
        Assert.Null(Run("add", parent, f =>
        {
            Assert.Equal(no, Get<TextBox>(f, "txtMenuNo").Text);
            Assert.True(Get<TextBox>(f, "txtMenuNo").ReadOnly);
            Assert.Equal(types, Types(f));
            Assert.Equal(typeFree, Get<ComboBox>(f, "cbxType").Enabled);
            Get<ComboBox>(f, "cbxType").SelectedValue = type;
            Set(f, null, "R09", "新项", "5", false);
        }));
        XElement row = Find(no);
        Assert.Equal(parent, (string)row.Parent.Attribute("MenuNo"));
        Assert.Equal($"MenuNo={no};RoleNo=R09;MenuText=新项;WordCode=WC;Sort=5;IsValid=0;Type={type};MenuPath=NS.Form", Attrs(row));
    }

    [Fact]
    public void AddTopLevel_BlankParent_TypedNumber_SavesUnderRoot()
    {
        Load(Default);
        Assert.Null(Run("add", "M01", f =>
        {
            // Choosing "0" as the parent makes a top-level row: the number becomes typed and
            // starts blank, the full type list returns, and the row is saved directly under the
            // root Menu element.
            Get<ComboBox>(f, "cbxParentNo").SelectedValue = "0";
            Assert.False(Get<TextBox>(f, "txtMenuNo").ReadOnly);
            Assert.Equal("", Get<TextBox>(f, "txtMenuNo").Text);
            Assert.Equal("0,1,2,3", Types(f));
            Get<ComboBox>(f, "cbxType").SelectedValue = "2";
            Set(f, "M03", "", "顶级", "3");
        }));
        XElement row = Find("M03");
        Assert.Equal("Menu", row.Parent.Name.LocalName);
        Assert.Equal("MenuNo=M03;RoleNo=;MenuText=顶级;WordCode=WC;Sort=3;IsValid=1;Type=2;MenuPath=NS.Form", Attrs(row));
    }

    /// <summary>
    /// Editing rewrites the editable fields but keeps MenuNo, Type (1 for M0101, 100 for M010101)
    /// and the child rows.
    /// </summary>
    [Fact]
    public void Edit_RewritesFields_KeepsNumberAndType()
    {
        Load(Default);
        Assert.Null(Run("edit", "M0101", f =>
        {
            Assert.Equal("M0101", Get<TextBox>(f, "txtMenuNo").Text);
            Set(f, null, "X1", "改名", "7", false);
        }));
        Assert.Equal("MenuNo=M0101;RoleNo=X1;MenuText=改名;WordCode=WC;Sort=7;IsValid=0;Type=1;MenuPath=NS.Form", Attrs(Find("M0101")));
        Assert.Equal(2, Find("M0101").Elements("Row").Count());

        // 权限项仍为 100，并且仍检查权限编号
        Assert.Equal("请先填写权限编号", Run("edit", "M010101", f => Set(f, null, "", "无号", "2")));
        Assert.Equal("R01", (string)Find("M010101").Attribute("RoleNo"));
        Assert.Null(Run("edit", "M010101", f => Set(f, null, "R05", "权限", "2")));
        Assert.Equal("MenuNo=M010101;RoleNo=R05;MenuText=权限;WordCode=WC;Sort=2;IsValid=1;Type=100;MenuPath=NS.Form", Attrs(Find("M010101")));
    }

    /// <summary>
    /// When parent is "0", the form opens on M01 and then the blank parent is selected; a null
    /// number keeps the generated one. The lower-case "m010102" is refused as a duplicate of
    /// M010102, so the number check ignores case. The two M0101 cases need a role number that no
    /// sibling holds, and R02 is held.
    /// </summary>
    [Theory]
    [InlineData("0", "", "", "名", "1", "请先填写编号")]
    [InlineData("0", "m010102", "", "名", "1", "存在相同的编号")]
    [InlineData("M0101", null, "", "名", "1", "请先填写权限编号")]
    [InlineData("M0101", null, "R02", "名", "1", "存在相同的权限编号")]
    [InlineData("0", "M09", "", "", "1", "请先填写名称")]
    [InlineData("M01", null, "", "名", "", "请先填写排序")]
    public void Save_Refused_ShowsMessage_FileUnchanged(string parent, string no, string role, string text, string sort, string message)
    {
        Load(Default);
        byte[] before = File.ReadAllBytes(path);
        Assert.Equal(message, Run("add", parent == "0" ? "M01" : parent, f =>
        {
            if (parent == "0") Get<ComboBox>(f, "cbxParentNo").SelectedValue = "0";
            Set(f, no, role, text, sort);
        }));
        Assert.Equal(before, File.ReadAllBytes(path));
    }

    [Fact]
    public void KeyFilters_NumberAndSortBoxes()
    {
        using (var f = new frm_MenuAMenu(new List<MenuParamModel>(), null, "add"))
        {
            // Calls the private key handler with a fresh event; Handled true means the key was
            // refused.
            bool Refused(string handler, string box, string current, char key)
            {
                var tb = Get<TextBox>(f, box);
                tb.Text = current;
                var e = new KeyPressEventArgs(key);
                typeof(frm_MenuAMenu).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { tb, e });
                return e.Handled;
            }
            // An empty number box takes only letters, refusing even digits and backspace. Once it
            // has text, it takes letters, digits and backspace. The sort box takes digits and
            // backspace only.
            foreach (char c in "azAZ") Assert.False(Refused("txtMenuNo_KeyPress", "txtMenuNo", "", c));
            foreach (char c in "09\b_ -") Assert.True(Refused("txtMenuNo_KeyPress", "txtMenuNo", "", c));
            foreach (char c in "azAZ09\b") Assert.False(Refused("txtMenuNo_KeyPress", "txtMenuNo", "M", c));
            foreach (char c in "_ -.中") Assert.True(Refused("txtMenuNo_KeyPress", "txtMenuNo", "M", c));
            foreach (char c in "059\b") Assert.False(Refused("txtSort_KeyPress", "txtSort", "1", c));
            foreach (char c in "a-. ") Assert.True(Refused("txtSort_KeyPress", "txtSort", "1", c));
        }
    }

    /// <summary>
    /// The suffix is counted as a number, not as two fixed digits: M0109 gives M0110, and M0199
    /// gives 99 + 1 = 100, so M01100. The extra M0101 row shows that the highest sibling wins over
    /// the last one.
    /// </summary>
    [Theory]
    [InlineData("M0109", "M0110")]
    [InlineData("M0199", "M01100")]
    public void AddChild_NumberPastTwoDigits(string last, string next)
    {
        Load(Row("M01", 0, "", Row(last, 0) + Row("M0101", 0)));
        Assert.Null(Run("add", "M01", f => Set(f, null, "", "名", "1")));
        Assert.Equal("M01", (string)Find(next).Parent.Attribute("MenuNo"));
    }

    /// <summary>
    /// The check skips the row itself, so keeping R01 passes, while R02, held by sibling M010102,
    /// is refused and MenuText stays TM010101.
    /// </summary>
    [Fact]
    public void Edit_Permission_OwnNumberAccepted_SiblingsRefused()
    {
        Load(Default);
        Assert.Equal("存在相同的权限编号", Run("edit", "M010101", f => Set(f, null, "R02", "重号", "1")));
        Assert.Equal("TM010101", (string)Find("M010101").Attribute("MenuText"));
        Assert.Null(Run("edit", "M010101", f => Set(f, null, "R01", "同号", "1")));
        Assert.Equal("同号", (string)Find("M010101").Attribute("MenuText"));
        Assert.Equal("R01", (string)Find("M010101").Attribute("RoleNo"));
    }
}
