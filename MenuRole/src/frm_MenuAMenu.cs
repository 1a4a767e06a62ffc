/*
 * Runs a modal dialog that adds a child entry to, or edits one entry of, a menu and permission
 * tree stored in the XML file named by MenuCommon.xmlFilePathMenu. The constructor stores the
 * mode, the selected tree node and the full model list. Load then fills the parent and type
 * combos; in add mode the parent combo's change handler generates the new number and narrows the
 * allowed types from the parent's type. On save, btnSave_Click validates the fields, checks for
 * duplicates and builds a MenuParamModel for CreateChildXml or UpdateChildXml, which load the
 * whole file, find the target element by descending from the root along MenuNo attributes guided
 * by the tree node, change it and save. Caught errors are logged under the menu log type, and some
 * are also shown in a message box.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using ComponentParts;
using FilesOperation;
using MenuRole.Menu;
using MenuRole.Model;

namespace MenuRole.Forms
{
    public class frm_MenuAMenu : Form
    {
        /// <summary>
        /// Category passed to every log call in this form, so all of its caught errors are filed
        /// together.
        /// </summary>
        static readonly Log.LogType errorLogType = Log.LogType.Menu;

        /// <summary>
        /// Compared only with the exact, case-sensitive string "add"; any other value, including
        /// empty, takes the edit path in Load, in the save handler and in the validation helpers.
        /// </summary>
        string actType = string.Empty;
        /// <summary>
        /// Full menu tree as models; IsExistMenuNo searches it recursively when adding, and this
        /// form never changes it.
        /// </summary>
        List<MenuParamModel> menuList;
        /// <summary>
        /// Node the dialog works from: the new entry's parent when adding, the entry itself when
        /// editing. Load, number generation, the permission duplicate check and the XML lookup all
        /// read it.
        /// </summary>
        TreeListViewItemModel treeItem;

        private TextBox txtMenuPath;
        private Label label5;
        private CheckBox ckbIsValid;
        private Label label4;
        private TextBox txtSort;
        private Label label3;
        private TextBox txtWordCode;
        private Label label2;
        private TextBox txtMenuText;
        private Label label1;
        private TextBox txtMenuNo;
        private Label lblMenuNo;
        private Label label6;
        private Label label7;
        private ComboBox cbxType;
        private Button btnSave;
        private Button btnCancel;
        private ComboBox cbxParentNo;
        private TextBox txtRoleNo;
        private Label lblRoleNo;
        /// <summary>
        /// Designer container; InitializeComponent never creates it, so it stays null and Dispose
        /// skips it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// The list is the whole menu tree used for duplicate-number checks; treeItem is the
        /// selected node; actType is "add" for a new entry and anything else for an edit.
        /// </summary>
        public frm_MenuAMenu(List<MenuParamModel> menuList, TreeListViewItemModel treeItem, string actType)
        {
            InitializeComponent();
            // The arguments are only stored here; nothing reads them until Load, which fires when
            // the dialog is first shown.
            this.menuList = menuList;
            this.treeItem = treeItem;
            this.actType = actType;
        }

        // 菜单数据
        private void frm_MenuAMenu_Load(object sender, EventArgs e)
        {
            try
            {
                // 添加
                if (actType == "add")
                {
                    // Setting SelectedValue raises cbxParentNo_SelectedIndexChanged, which fills
                    // the type list and the generated number for the new child.
                    if (treeItem != null)
                    {
                        Dictionary<string, string> dic = new Dictionary<string, string>();
                        // Key "0" with blank text means top level; choosing it lets the user type
                        // a number instead of having one generated.
                        dic.Add("0", "");
                        dic.Add(treeItem.MenuNo, treeItem.MenuText);
                        SetBindData(dic, cbxParentNo);
                        // Selecting treeItem rather than the blank entry makes a generated child
                        // number the default.
                        cbxParentNo.SelectedValue = treeItem.MenuNo;
                    }
                }
                else  // 更新
                {
                    // The type list must be bound before cbxType.SelectedValue is set below, or
                    // the stored type would find no matching key.
                    Dictionary<string, string> dicType = new Dictionary<string, string>();
                    dicType.Add("0", "菜单");
                    dicType.Add("1", "窗体组件");
                    dicType.Add("2", "类组件");
                    dicType.Add("3", "控制");
                    dicType.Add("100", "权限");
                    SetBindData(dicType, cbxType);
                    // Parent, number and type are fixed when editing; UpdateChildXml rewrites
                    // every other attribute and leaves MenuNo untouched.
                    cbxParentNo.Enabled = false;
                    txtMenuNo.Enabled = false;
                    cbxType.Enabled = false;
                    if (treeItem != null)
                    {
                        Dictionary<string, string> dic = new Dictionary<string, string>();
                        dic.Add("0", "");
                        // A node without a parent gets only the blank top-level entry, and that
                        // entry stays selected.
                        if (treeItem.Parent != null)
                        {
                            TreeListViewItemModel tvItem = treeItem.Parent as TreeListViewItemModel;
                            dic.Add(tvItem.MenuNo, tvItem.MenuText);
                        }
                        SetBindData(dic, cbxParentNo);
                        if (treeItem.Parent != null)
                        {
                            TreeListViewItemModel tvItem = treeItem.Parent as TreeListViewItemModel;
                            cbxParentNo.SelectedValue = tvItem.MenuNo;
                        }
                        // Setting the type raises cbxType_SelectedIndexChanged even though the
                        // combo is disabled, so a stored type of "100" enables the permission
                        // number box.
                        cbxType.SelectedValue = ((int)treeItem.Type).ToString();
                        txtMenuNo.Text = treeItem.MenuNo;
                        txtMenuText.Text = treeItem.MenuText;
                        txtWordCode.Text = treeItem.WordCode;
                        // Sort is an integer on the node and is shown as its decimal text, which
                        // txtSort_KeyPress lets the user edit.
                        txtSort.Text = treeItem.Sort.ToString();
                        txtMenuPath.Text = treeItem.MenuPath;
                        // The file stores the enabled flag as "1" or "0"; any other value shows
                        // unchecked.
                        ckbIsValid.Checked = treeItem.IsValid == "1";
                        txtRoleNo.Text = treeItem.RoleNo;
                    }
                }
            }
            catch (Exception ex)
            {
                // Load errors are only logged, so the dialog still opens with whatever was filled
                // in before the failure.
                Log.GetIns().WriteErrorLog(ex, errorLogType);
            }
        }

        // 绑定数据
        void SetBindData(Dictionary<string, string> dic, ComboBox box)
        {
            // The combo stores the dictionary key as its value and shows the dictionary value, so
            // SelectedValue is always a key string such as "100".
            try
            {
                // A new BindingSource per call replaces the combo's previous list, so any earlier
                // selection is lost and must be set again after binding, as Load and the parent
                // handler do.
                BindingSource bind = new BindingSource();
                // ValueMember and DisplayMember name the Key and Value properties of each
                // KeyValuePair the BindingSource takes from the dictionary.
                box.ValueMember = "Key";
                box.DisplayMember = "Value";
                bind.DataSource = dic;
                box.DataSource = bind; 
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, errorLogType);
            }
        }

        // 获取下个菜单编号
        string GetNextMenuNo()
        {
            // Only treeItem's direct children are read, not deeper descendants.
            int maxNo = 0;
            try
            {
                if (treeItem != null && treeItem.Items.Count > 0)
                {
                    foreach (TreeListViewItemModel tvItem in treeItem.Items)
                    {
                        // Only the last two characters of each child's number count as its
                        // sequence, so children "M01" and "M07" give 7 and the next is "08".
                        string no = tvItem.MenuNo.Substring(tvItem.MenuNo.Length - 2, 2);
                        int tempNo = 0;
                        // A suffix that does not parse, such as "0A", leaves that child out of the
                        // maximum.
                        if (int.TryParse(no, out tempNo) && tempNo > maxNo)
                        {
                            maxNo = tempNo;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A child number shorter than two characters makes Substring throw; the loop stops
                // there and the maximum found so far is used.
                Log.GetIns().WriteErrorLog(ex, errorLogType);
            }
            // With no children, or none ending in two digits, maxNo stays 0 and the result is
            // "01". After 99 the result is "100", three digits.
            maxNo += 1;
            return maxNo < 10 ? "0" + maxNo : maxNo.ToString();
        }

        // 保存
        private void btnSave_Click(object sender, EventArgs e)
        {
            try
            {
                // Checks run in this order and stop at the first failure: type, number, duplicate
                // number (add only), permission number (permission type only), name, sort.
                if (cbxType.SelectedValue == null)
                {
                    MessageBox.Show("请先选择类型");
                    return;
                }
                if (string.IsNullOrEmpty(txtMenuNo.Text))
                {
                    MessageBox.Show("请先填写编号");
                    return;
                }
                // 添加
                if (actType == "add")
                {
                    // Skipped when editing, because the number box is disabled and the number
                    // cannot change.
                    if (IsExistMenuNo(txtMenuNo.Text))
                    {
                        MessageBox.Show("存在相同的编号");
                        return;
                    }
                }
                // 权限编号
                if (cbxType.SelectedValue.ToString() == "100")
                {
                    if (string.IsNullOrEmpty(txtRoleNo.Text))
                    {
                        MessageBox.Show("请先填写权限编号");
                        return;
                    }
                    // The duplicate rule differs by mode: the new entry's future siblings when
                    // adding, the entry's own siblings when editing.
                    if (IsExistRoleNo(txtRoleNo.Text))
                    {
                        MessageBox.Show("存在相同的权限编号");
                        return;
                    }
                }
                if (string.IsNullOrEmpty(txtMenuText.Text))
                {
                    MessageBox.Show("请先填写名称");
                    return;
                }
                if (string.IsNullOrEmpty(txtSort.Text))
                {
                    MessageBox.Show("请先填写排序");
                    return;
                }
                // Model fields are filled straight from the controls; only Type and Sort need
                // converting.
                MenuParamModel menuModel = new MenuParamModel();
                // The selected key is a numeric string, so it converts straight to the MenuType
                // value.
                menuModel.Type = (MenuType)Convert.ToInt32(cbxType.SelectedValue);
                menuModel.MenuNo = txtMenuNo.Text;
                menuModel.MenuText = txtMenuText.Text;
                menuModel.WordCode = txtWordCode.Text;
                // txtSort accepts only digits, but a number beyond int range still throws here;
                // the catch below shows and logs it.
                menuModel.Sort = Convert.ToInt32(txtSort.Text);
                menuModel.MenuPath = txtMenuPath.Text;
                // Stored as "1" or "0", the same form Load reads back into the checkbox.
                menuModel.IsValid = ckbIsValid.Checked ? "1" : "0";
                // Read even when the box is disabled for a non-permission type, so any text left
                // in it is saved as well.
                menuModel.RoleNo = txtRoleNo.Text;
                if (actType == "add")  // 添加
                {
                    // A false result has already shown its error, so returning here keeps the
                    // dialog open for another try.
                    if (!CreateChildXml(menuModel)) return;
                }
                else  // 更新
                {
                    if (!UpdateChildXml(menuModel)) return;
                }
                // Setting DialogResult closes the modal dialog and tells the caller to reload.
                this.DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                // Validation and conversion exceptions end up here and leave the dialog open; file
                // load and save errors are caught inside the XML helpers instead.
                MessageBox.Show(ex.Message);
                Log.GetIns().WriteErrorLog(ex, errorLogType);
            }
        }

        // 判读菜单编号是否相同
        void IsEqualMenuNo(List<MenuParamModel> menuPList, string menuNo, ref bool IsEqualNo)
        {
            // Depth-first search over the model tree; an exception at any level is logged in that
            // call, and the enclosing level goes on with its next node.
            try
            {
                foreach (MenuParamModel menuModel in menuPList)
                {
                    // Comparison ignores case, so "ab01" and "AB01" count as the same number. The
                    // flag is only ever set to true, never reset, so the caller must start it at
                    // false. A matching node's own children are not searched.
                    if (menuModel.MenuNo.ToLower() == menuNo.ToLower())
                        IsEqualNo = true;
                    else if (menuModel.menuParamModels != null && menuModel.menuParamModels.Count > 0)
                    {
                        // The same ref flag is passed down, so a match at any depth reaches the
                        // top caller.
                        IsEqualMenuNo(menuModel.menuParamModels, menuNo, ref IsEqualNo);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, errorLogType);
            }
        }
        // 指定节点下判读菜单编号是否相同
        void IsEqualMenuNo(List<MenuParamModel> menuPList, string parentNo, string menuNo, ref bool IsEqualNo)
        {
            // Same ref-flag contract as the three-argument overload: the caller starts the flag at
            // false.
            try
            {
                // Nodes that are not parentNo are searched deeper for parentNo; once it is found,
                // only its subtree is searched for menuNo. If that node's child list is null, the
                // inner foreach throws, the inner call logs it and the flag stays unchanged.
                foreach (MenuParamModel menuModel in menuPList)
                {
                    // Searches only beneath the node whose number is parentNo, at any depth, for
                    // menuNo.
                    if (menuModel.MenuNo.ToLower() == parentNo.ToLower())
                        IsEqualMenuNo(menuModel.menuParamModels, menuNo, ref IsEqualNo);
                    else if (menuModel.menuParamModels != null && menuModel.menuParamModels.Count > 0)
                    {
                        IsEqualMenuNo(menuModel.menuParamModels, parentNo, menuNo, ref IsEqualNo);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, errorLogType);
            }
        }

        // 查找父节点菜单编号
        void GetParentFCMenuNo(TreeListViewItemModel tvItem, ref string menuNo)
        {
            // A null node leaves menuNo as the caller set it. Example: a permission node under a
            // control node under a form component node yields the form component's number.
            try
            {
                if (tvItem != null)
                {
                    // Walks up through control and permission nodes until it reaches a menu, form
                    // component or class component node, or the root.
                    if (tvItem.Type == MenuType.菜单 || tvItem.Type == MenuType.窗体组件 ||
                        tvItem.Type == MenuType.类组件 || tvItem.Parent == null)
                    {
                        menuNo = tvItem.MenuNo;
                    }
                    else if (tvItem.Parent != null)
                    {
                        // If the parent is not a TreeListViewItemModel the cast gives null, and
                        // the next call leaves menuNo unchanged.
                        GetParentFCMenuNo(tvItem.Parent as TreeListViewItemModel, ref menuNo);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, errorLogType);
            }
        }

        // 是否存在同权限编号
        bool IsExistRoleNo(string roleNo)
        {
            // Both modes check a single level of siblings, not the whole tree as IsExistMenuNo
            // does for menu numbers.
            try
            {
                // An empty permission number is reported as not existing.
                if (!string.IsNullOrEmpty(roleNo))
                {
                    if (actType == "add")  // 添加（在同个父节点有相同的权限编号）
                    {
                        // When adding, the new entry becomes a child of treeItem, so its
                        // permission number is compared with treeItem's existing children,
                        // ignoring case.
                        if (treeItem != null && treeItem.Items.Count > 0)
                        {
                            foreach (TreeListViewItemModel tvItemModel in treeItem.Items)
                            {
                                if (tvItemModel.RoleNo.ToLower() == roleNo.ToLower())
                                {
                                    return true;
                                }
                            }
                        }
                    }
                    else  // 更新（更新也为添加子类验证）
                    {
                        // Example: editing a node whose number is "R1" that has a sibling "R2":
                        // entering "R2" returns true, while "r1" returns false because it matches
                        // the node's own number.
                        if (treeItem != null && treeItem.Parent != null && treeItem.Parent.Items.Count > 0)
                        {
                            // When editing, the entry is compared with its siblings; if the number
                            // equals its own current one it is not treated as a duplicate.
                            foreach (TreeListViewItemModel tvItemModel in treeItem.Parent.Items)
                            {
                                if (tvItemModel.RoleNo.ToLower() == roleNo.ToLower() && treeItem.RoleNo.ToLower() != roleNo.ToLower())// 跳出自己
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, errorLogType);
            }
            // Returned for no match, for an empty number and after a logged exception, so a
            // failure during the check lets the save go on.
            return false;
        }

        // 是否存在相同菜单编号
        bool IsExistMenuNo(string menuNo)
        {
            bool IsExistNo = false; 
            try
            {
                // Searches the whole tree, not just the chosen parent, so menu numbers stay unique
                // across the file.
                if (!string.IsNullOrEmpty(menuNo))
                {
                    // Example: adding "a0102" while "A0102" exists anywhere in the tree sets the
                    // flag to true.
                    IsEqualMenuNo(menuList, menuNo, ref IsExistNo);
                }
            }
            catch (Exception e)
            {
                Log.GetIns().WriteErrorLog(e, errorLogType);
            } 
            return IsExistNo;
        }

        // 获取菜单组下的父节点
        void GetParentTree(TreeListViewItemModel treeModel, string menuNo,ref TreeListViewItemModel parentTree)
        {
            // parentTree stays as passed when treeModel is null; a parent that is not a
            // TreeListViewItemModel becomes null through the cast and ends the climb with no
            // result.
            try
            {
                if (treeModel != null)
                {
                    // Climbs from treeModel until it reaches the root or a node whose parent's
                    // Name equals menuNo.
                    if (treeModel.Parent == null || treeModel.Parent.Name.ToLower() == menuNo.ToLower())
                        parentTree = treeModel;
                    else
                        GetParentTree(treeModel.Parent as TreeListViewItemModel, menuNo, ref parentTree);
                }
            }
            catch (Exception e)
            {
                Log.GetIns().WriteErrorLog(e, errorLogType);
            }
        }

        // 获取创建的节点
        void GetCreateXmlNode(XmlNodeList nodelist,TreeListViewItemModel parentTree,ref XmlNode createXmlNode)
        {
            try
            {
                // This fresh model is kept only if GetParentTree assigns nothing, as when treeItem
                // is null.
                TreeListViewItemModel tvParentItemModel = new TreeListViewItemModel();
                // An empty MenuNo passed in as parentTree makes the climb stop at the root node of
                // treeItem's branch.
                GetParentTree(treeItem, parentTree.MenuNo, ref tvParentItemModel);
                // Each recursion works out its target again from treeItem: passing the number just
                // matched as parentTree makes GetParentTree stop one step lower, at the node whose
                // parent's Name is that number.
                for (int i = 0; i < nodelist.Count; i++)
                {
                    XmlNode nl = nodelist[i];
                    // Descends the XML by following MenuNo attributes, one level per recursion,
                    // until it reaches the element whose number equals treeItem.Name; that element
                    // is returned through createXmlNode.
                    if (nl.Attributes != null && nl.Attributes["MenuNo"].Value.ToLower() == tvParentItemModel.MenuNo.ToLower())
                    {
                        if (tvParentItemModel.MenuNo.ToLower() == treeItem.Name.ToLower())
                        {
                            createXmlNode = nl;
                        }
                        else
                            GetCreateXmlNode(nl.ChildNodes, tvParentItemModel, ref createXmlNode);
                    }
                }
            }
            catch (Exception ex)
            {
                // An element that has attributes but no MenuNo attribute throws, which stops the
                // search at this level; createXmlNode keeps whatever was found before.
                Log.GetIns().WriteErrorLog(ex, errorLogType);
            }
        }

        // 添加节点
        bool CreateChildXml(MenuParamModel menuModel)
        {
            try
            {
                // The whole menu file is loaded, changed in memory and saved back in one piece.
                XmlDocument xmlDocument = new XmlDocument();
                // The same path is read and written by every XML method in this form.
                xmlDocument.Load(MenuCommon.xmlFilePathMenu);
                XmlElement xe = xmlDocument.DocumentElement;
                // 顶级父节点
                if (cbxParentNo.SelectedValue.ToString().ToLower() == treeItem.MenuNo.ToLower())
                {
                    TreeListViewItemModel tvParentItemModel = new TreeListViewItemModel();
                    // An empty MenuNo starts the descent at the top of treeItem's branch; see
                    // GetCreateXmlNode.
                    tvParentItemModel.MenuNo = string.Empty; 
                    XmlNodeList nodeList = xe.ChildNodes;
                    XmlNode createXmlNode = null;
                    GetCreateXmlNode(nodeList, tvParentItemModel, ref createXmlNode);
                    // If no element is found, nothing is appended, but the file is still saved and
                    // true is returned.
                    if (createXmlNode != null)
                    {
                        CreateNodeChild(xmlDocument, menuModel, createXmlNode);
                    } 
                }
                else// 子节点添加
                {
                    CreateNodeChild(xmlDocument, menuModel, xe);
                }
                // Save overwrites the file in place; a load or save failure goes to the catch,
                // which returns false so the dialog stays open.
                xmlDocument.Save(MenuCommon.xmlFilePathMenu);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Log.GetIns().WriteErrorLog(ex, errorLogType);
                return false;
            }
        }

        /// <summary>
        /// Builds one Row element from the model and appends it under node. Errors are shown and
        /// logged here and not passed on, so the caller still saves and reports success.
        /// </summary>
        void CreateNodeChild(XmlDocument xmlDocument, MenuParamModel menuModel,XmlNode node)
        {
            try
            {
                // Attribute names here must match those read back in UpdateChildXml; Type is
                // written as its integer value.
                XmlElement menuEntity = xmlDocument.CreateElement("Row");
                menuEntity.SetAttribute("MenuNo", menuModel.MenuNo);
                menuEntity.SetAttribute("RoleNo", menuModel.RoleNo);
                menuEntity.SetAttribute("MenuText", menuModel.MenuText);
                menuEntity.SetAttribute("WordCode", menuModel.WordCode);
                menuEntity.SetAttribute("Sort", menuModel.Sort.ToString());
                menuEntity.SetAttribute("IsValid", menuModel.IsValid);
                menuEntity.SetAttribute("Type", ((int)menuModel.Type).ToString());
                menuEntity.SetAttribute("MenuPath", menuModel.MenuPath);
                node.AppendChild(menuEntity);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                Log.GetIns().WriteErrorLog(e, errorLogType);
            }
        }
        
        // 更新节点内容
        bool UpdateChildXml(MenuParamModel menuModel)
        {
            try
            {
                // Uses the same lookup as adding: descend from the root to treeItem's element.
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(MenuCommon.xmlFilePathMenu);
                XmlElement xe = xmlDoc.DocumentElement;
                TreeListViewItemModel tvParentItemModel = new TreeListViewItemModel();
                tvParentItemModel.MenuNo = string.Empty;
                XmlNodeList nodeList = xe.ChildNodes;
                XmlNode createXmlNode = null;
                GetCreateXmlNode(nodeList, tvParentItemModel, ref createXmlNode);
                // Attributes are changed only when the located element's number equals the edited
                // node's number; otherwise the file is saved unchanged.
                if (createXmlNode != null)
                {
                    if (createXmlNode.Attributes["MenuNo"].Value.ToLower() == treeItem.MenuNo.ToLower())
                    {
                        // Each attribute is assumed present on the element; one missing throws,
                        // and the catch shows and logs it.
                        createXmlNode.Attributes["RoleNo"].Value = menuModel.RoleNo;
                        createXmlNode.Attributes["MenuText"].Value = menuModel.MenuText;
                        createXmlNode.Attributes["WordCode"].Value = menuModel.WordCode;
                        createXmlNode.Attributes["Sort"].Value = menuModel.Sort.ToString();
                        createXmlNode.Attributes["IsValid"].Value = menuModel.IsValid;
                        createXmlNode.Attributes["Type"].Value = ((int)menuModel.Type).ToString();
                        createXmlNode.Attributes["MenuPath"].Value = menuModel.MenuPath;
                    }
                }
                xmlDoc.Save(MenuCommon.xmlFilePathMenu);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Log.GetIns().WriteErrorLog(ex, errorLogType);
                return false;
            }
        }
        
        // 更新节点内容 
        void UpdateChildXml(MenuParamModel menuModel, string menuNo)
        {
            // Finds elements by exact MenuNo across the whole file rather than through treeItem,
            // and writes every listed attribute except MenuNo and RoleNo.
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(MenuCommon.xmlFilePathMenu);
                XmlElement xe = xmlDoc.DocumentElement;
                // Visits every element at any depth and updates each whose MenuNo matches exactly,
                // case included.
                XmlNodeList nodes = xe.GetElementsByTagName("*");
                for (int i = 0; i < nodes.Count; i++)
                {
                    XmlNode nl = nodes[i];
                    // An element without a MenuNo attribute throws here before the save, so the
                    // file on disk stays unchanged.
                    if (nl.Attributes["MenuNo"].Value == menuNo)
                    {
                        nl.Attributes["MenuText"].Value = menuModel.MenuText;
                        nl.Attributes["WordCode"].Value = menuModel.WordCode;
                        nl.Attributes["Sort"].Value = menuModel.Sort.ToString();
                        nl.Attributes["IsValid"].Value = menuModel.IsValid;
                        nl.Attributes["Type"].Value = menuModel.Type.ToString();
                        nl.Attributes["MenuPath"].Value = menuModel.MenuPath;
                    }
                }
                xmlDoc.Save(MenuCommon.xmlFilePathMenu);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Log.GetIns().WriteErrorLog(ex, errorLogType);
            }
        }

        // 删除节点
        void DeleteChildXml(MenuParamModel menuModel,string menuNo)
        {
            // Removing an element also removes every element beneath it.
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(MenuCommon.xmlFilePathMenu);
                XmlElement xe = xmlDoc.DocumentElement;
                // Removes every element at any depth whose MenuNo matches exactly, then saves the
                // file.
                XmlNodeList nodes = xe.GetElementsByTagName("*");
                for (int i = 0; i < nodes.Count; i++)
                {
                    XmlNode nl = nodes[i];
                    // As in the update overload, an element without a MenuNo attribute throws
                    // before the save, leaving the file unchanged.
                    if (nl.Attributes["MenuNo"].Value == menuNo)
                    {
                        if(nl.ParentNode != null)
                            nl.ParentNode.RemoveChild(nl);
                        else
                            xe.RemoveChild(nl);
                    }
                }
                xmlDoc.Save(MenuCommon.xmlFilePathMenu);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Log.GetIns().WriteErrorLog(ex, errorLogType);
            }
        }

        // 排序
        private void txtSort_KeyPress(object sender, KeyPressEventArgs e)
        {
            // 8 is the backspace character, kept so the user can delete; every other non-digit is
            // dropped.
            if (e.KeyChar != 8)//这是允许输入退格键
            {
                if (e.KeyChar < '0' || e.KeyChar > '9')
                {
                    //如果你输入的不是数字键，则把该字符截断 
                    e.Handled = true;
                }
            }
        }

        // 上级菜单改变
        private void cbxParentNo_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Acts only in add mode; in edit mode the combo is disabled and Load sets its
            // selection only once.
            try
            {
                // SelectedValue is null while the combo is unbound or nothing is selected, and
                // then nothing changes.
                if (cbxParentNo.SelectedValue != null)
                {
                    // 添加
                    if (actType == "add")
                    {
                        // Re-enabled on every change, because the last block below may have locked
                        // it for an earlier parent choice.
                        cbxType.Enabled = true;
                        // Top level: the number is typed by hand and only the four non-permission
                        // types are offered.
                        if (cbxParentNo.SelectedValue.ToString() == "0")
                        {
                            // The designer makes this box read-only, so it is unlocked only for a
                            // top-level entry.
                            txtMenuNo.ReadOnly = false;
                            txtMenuNo.Text = string.Empty;
                            Dictionary<string, string> dicType = new Dictionary<string, string>();
                            dicType.Add("0", "菜单");
                            dicType.Add("1", "窗体组件");
                            dicType.Add("2", "类组件");
                            dicType.Add("3", "控制");
                            SetBindData(dicType, cbxType);
                        }
                        else
                        {
                            // Below a node the number is the parent's number plus a two-digit
                            // sequence, and read-only.
                            txtMenuNo.ReadOnly = true;
                            // Example: with treeItem "A01" and children "A0101" and "A0103", this
                            // gives "A0104". treeItem is not null here, because in add mode the
                            // combo is bound only when treeItem exists.
                            txtMenuNo.Text = treeItem.MenuNo + GetNextMenuNo();
                            Dictionary<string, string> dicType = new Dictionary<string, string>();
                            // Form components, class components and permission nodes may hold only
                            // permissions; control nodes may hold controls or permissions; other
                            // nodes take the four non-permission types.
                            if (treeItem.Type == MenuType.窗体组件 || treeItem.Type == MenuType.类组件 || treeItem.Type == MenuType.权限)
                            {
                                dicType.Add("100", "权限");
                            }
                            else if (treeItem.Type == MenuType.控制)
                            {
                                dicType.Add("3", "控制");
                                dicType.Add("100", "权限");
                            }
                            else
                            {
                                dicType.Add("0", "菜单");
                                dicType.Add("1", "窗体组件");
                                dicType.Add("2", "类组件");
                                dicType.Add("3", "控制");
                            }
                            // Rebinding drops any earlier type choice, so the type must be chosen
                            // again after the parent changes.
                            SetBindData(dicType, cbxType);
                        }
                        // 如果父节点为窗体组件或类组件或权限
                        if (treeItem != null && cbxParentNo.SelectedValue.ToString().ToLower() == treeItem.MenuNo.ToLower())
                        {
                            if (treeItem.Type == MenuType.窗体组件 || treeItem.Type == MenuType.类组件 ||
                                treeItem.Type == MenuType.权限)
                            {
                                // With permission as the only allowed type, it is selected and
                                // locked so the user cannot leave the list empty.
                                cbxType.SelectedValue = "100";
                                cbxType.Enabled = false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, errorLogType);
            }
        }

        // 菜单编号
        private void txtMenuNo_KeyPress(object sender, KeyPressEventArgs e)
        {
            // The rule depends on the text before this keypress, so a box holding only spaces
            // still needs a letter first.
            string str = (sender as TextBox).Text;
            // The first character must be a letter; after that letters, digits and backspace are
            // allowed. This handler also serves the permission number box.
            if (string.IsNullOrWhiteSpace(str))
            {
                // Only ASCII letters pass; backspace is refused on an empty box, where it would do
                // nothing anyway.
                if ((e.KeyChar >= 'a' && e.KeyChar <= 'z') || (e.KeyChar >= 'A' && e.KeyChar <= 'Z'))
                    e.Handled = false;
                else e.Handled = true;
            }
            else
            {
                if ((e.KeyChar >= 'a' && e.KeyChar <= 'z') || (e.KeyChar >= 'A' && e.KeyChar <= 'Z') ||
                    (e.KeyChar >= '0' && e.KeyChar <= '9') || e.KeyChar == 8)
                    e.Handled = false;
                else e.Handled = true;
            } 
        }

        // 类型改变
        private void cbxType_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // Also fires whenever the type list is rebound or a value is set in code, so the
                // permission box follows every change of list as well as user choices.
                if (cbxType != null && cbxType.SelectedValue != null)
                {
                    // The permission number box is usable only for the permission type "100".
                    if (cbxType.SelectedValue.ToString() == "100")
                    {
                        // The label is toggled along with the box so the whole field looks
                        // unavailable for other types.
                        lblRoleNo.Enabled = true;
                        txtRoleNo.Enabled = true;
                    }
                    else
                    {
                        lblRoleNo.Enabled = false;
                        txtRoleNo.Enabled = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, errorLogType);
            }
        }

        /// <summary>
        /// Disposes the designer container only when it exists, then lets the base form release its
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. Both combos are DropDownList, so only bound keys can be chosen;
        /// txtMenuNo starts read-only; txtRoleNo shares txtMenuNo's key filter; and btnCancel's
        /// DialogResult of Cancel closes the modal dialog without saving.
        /// </summary>
        private void InitializeComponent()
        {
            this.txtMenuPath = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.ckbIsValid = new System.Windows.Forms.CheckBox();
            this.label4 = new System.Windows.Forms.Label();
            this.txtSort = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.txtWordCode = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.txtMenuText = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.txtMenuNo = new System.Windows.Forms.TextBox();
            this.lblMenuNo = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.cbxType = new System.Windows.Forms.ComboBox();
            this.btnSave = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.cbxParentNo = new System.Windows.Forms.ComboBox();
            this.txtRoleNo = new System.Windows.Forms.TextBox();
            this.lblRoleNo = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // txtMenuPath
            // 
            this.txtMenuPath.Location = new System.Drawing.Point(106, 262);
            this.txtMenuPath.Name = "txtMenuPath";
            this.txtMenuPath.Size = new System.Drawing.Size(252, 21);
            this.txtMenuPath.TabIndex = 23;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(47, 265);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(53, 12);
            this.label5.TabIndex = 22;
            this.label5.Text = "组件地址";
            // 
            // ckbIsValid
            // 
            this.ckbIsValid.AutoSize = true;
            this.ckbIsValid.Location = new System.Drawing.Point(106, 300);
            this.ckbIsValid.Name = "ckbIsValid";
            this.ckbIsValid.Size = new System.Drawing.Size(15, 14);
            this.ckbIsValid.TabIndex = 21;
            this.ckbIsValid.UseVisualStyleBackColor = true;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(47, 300);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(53, 12);
            this.label4.TabIndex = 20;
            this.label4.Text = "是否启用";
            // 
            // txtSort
            // 
            this.txtSort.Location = new System.Drawing.Point(106, 225);
            this.txtSort.Name = "txtSort";
            this.txtSort.Size = new System.Drawing.Size(252, 21);
            this.txtSort.TabIndex = 19;
            this.txtSort.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtSort_KeyPress);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(71, 228);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(29, 12);
            this.label3.TabIndex = 18;
            this.label3.Text = "排序";
            // 
            // txtWordCode
            // 
            this.txtWordCode.Location = new System.Drawing.Point(106, 187);
            this.txtWordCode.Name = "txtWordCode";
            this.txtWordCode.Size = new System.Drawing.Size(252, 21);
            this.txtWordCode.TabIndex = 17;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(35, 190);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(65, 12);
            this.label2.TabIndex = 16;
            this.label2.Text = "多语言编码";
            // 
            // txtMenuText
            // 
            this.txtMenuText.Location = new System.Drawing.Point(106, 116);
            this.txtMenuText.Name = "txtMenuText";
            this.txtMenuText.Size = new System.Drawing.Size(252, 21);
            this.txtMenuText.TabIndex = 15;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(71, 119);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(29, 12);
            this.label1.TabIndex = 14;
            this.label1.Text = "名称";
            // 
            // txtMenuNo
            // 
            this.txtMenuNo.Location = new System.Drawing.Point(106, 79);
            this.txtMenuNo.Name = "txtMenuNo";
            this.txtMenuNo.ReadOnly = true;
            this.txtMenuNo.Size = new System.Drawing.Size(252, 21);
            this.txtMenuNo.TabIndex = 13;
            this.txtMenuNo.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtMenuNo_KeyPress);
            // 
            // lblMenuNo
            // 
            this.lblMenuNo.AutoSize = true;
            this.lblMenuNo.Location = new System.Drawing.Point(71, 82);
            this.lblMenuNo.Name = "lblMenuNo";
            this.lblMenuNo.Size = new System.Drawing.Size(29, 12);
            this.lblMenuNo.TabIndex = 12;
            this.lblMenuNo.Text = "编号";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(71, 47);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(29, 12);
            this.label6.TabIndex = 24;
            this.label6.Text = "类型";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(47, 18);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(53, 12);
            this.label7.TabIndex = 26;
            this.label7.Text = "上级菜单";
            // 
            // cbxType
            // 
            this.cbxType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxType.FormattingEnabled = true;
            this.cbxType.Location = new System.Drawing.Point(106, 44);
            this.cbxType.Name = "cbxType";
            this.cbxType.Size = new System.Drawing.Size(252, 20);
            this.cbxType.TabIndex = 28;
            this.cbxType.SelectedIndexChanged += new System.EventHandler(this.cbxType_SelectedIndexChanged);
            // 
            // btnSave
            // 
            this.btnSave.Location = new System.Drawing.Point(90, 333);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(89, 23);
            this.btnSave.TabIndex = 29;
            this.btnSave.Text = "确定";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(234, 333);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(89, 23);
            this.btnCancel.TabIndex = 30;
            this.btnCancel.Text = "取消";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // cbxParentNo
            // 
            this.cbxParentNo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxParentNo.FormattingEnabled = true;
            this.cbxParentNo.Location = new System.Drawing.Point(106, 15);
            this.cbxParentNo.Name = "cbxParentNo";
            this.cbxParentNo.Size = new System.Drawing.Size(252, 20);
            this.cbxParentNo.TabIndex = 31;
            this.cbxParentNo.SelectedIndexChanged += new System.EventHandler(this.cbxParentNo_SelectedIndexChanged);
            // 
            // txtRoleNo
            // 
            this.txtRoleNo.Location = new System.Drawing.Point(106, 152);
            this.txtRoleNo.Name = "txtRoleNo";
            this.txtRoleNo.Size = new System.Drawing.Size(252, 21);
            this.txtRoleNo.TabIndex = 33;
            this.txtRoleNo.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtMenuNo_KeyPress);
            // 
            // lblRoleNo
            // 
            this.lblRoleNo.AutoSize = true;
            this.lblRoleNo.Location = new System.Drawing.Point(47, 155);
            this.lblRoleNo.Name = "lblRoleNo";
            this.lblRoleNo.Size = new System.Drawing.Size(53, 12);
            this.lblRoleNo.TabIndex = 32;
            this.lblRoleNo.Text = "权限编号";
            // 
            // frm_MenuAMenu
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(413, 369);
            this.Controls.Add(this.txtRoleNo);
            this.Controls.Add(this.lblRoleNo);
            this.Controls.Add(this.cbxParentNo);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.cbxType);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.txtMenuPath);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.ckbIsValid);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.txtSort);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.txtWordCode);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.txtMenuText);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.txtMenuNo);
            this.Controls.Add(this.lblMenuNo);
            this.MinimizeBox = false;
            this.Name = "frm_MenuAMenu";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "菜单数据";
            this.Load += new System.EventHandler(this.frm_MenuAMenu_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
