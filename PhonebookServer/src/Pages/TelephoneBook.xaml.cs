/*
 * Runs a WPF page that shows a tree of phonebook directories next to a grid of contacts, and turns
 * tree, context-menu and grid events into calls on a PhonebookHandler. OnLoaded creates the
 * handler and the _contacts list that the grid and its default collection view share. RefreshPage
 * then rebuilds the tree from the handler and fills the grid from the selected directory. Contact
 * adds, imports, deletions and moves go to the handler first and are then copied into the selected
 * directory object's DirectoryEntries array, so tree headers can show counts without a reload.
 * Directory creation and renaming swap a tree item's header for a TextBox and commit when it loses
 * focus, while _inRoot records a click on the tree background, which the export paths read as the
 * whole phonebook.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Data;
using System.Collections.Generic;
using Microsoft.Win32;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.ComponentModel;
using System.Xml;
using PhonebookServer.Lang;
using PhonebookServer.Utils;
using PhonebookServer.Windows;
using PhonebookServer.DataAPI;

namespace PhonebookServer.Pages
{
    public partial class TelephoneBook : Page
    {
        /// <summary>
        /// Caps the length of a directory name typed into the inline TextBox used when creating or
        /// renaming a directory.
        /// </summary>
        private const int PROMPT_MAX_LEN = 10;

        public TelephoneBook(MainWindow window)
        {
            InitializeComponent();  
        }

        /// <summary>
        /// Created in OnLoaded, and every data operation on this page goes through it, so no
        /// handler-using method can run before the page has loaded.
        /// </summary>
        private PhonebookHandler _handler = null;
        /// <summary>
        /// Last directory tree fetched by RefreshPage; GetCurrentDirectory searches it by id when
        /// no tree item is selected.
        /// </summary>
        private SylaraIPPhoneDirectoryList _directorys = null;
        /// <summary>
        /// Set true by a left click that reaches the tree and cleared whenever an item is selected;
        /// the export methods treat true as the whole phonebook rather than one directory.
        /// </summary>
        private bool _inRoot = false;
        /// <summary>
        /// Directory that RefreshPage was asked to reselect, used by GetCurrentDirectory as a
        /// fallback when the tree has no selection.
        /// </summary>
        private SylaraIPPhoneDirectory _activeDirectory = null;
        /// <summary>
        /// Default view over _contacts, refreshed after each change because a List&lt;T&gt; raises
        /// no change notifications of its own.
        /// </summary>
        private ICollectionView view = null;
        /// <summary>
        /// The single list bound to the grid; methods clear and refill it instead of replacing it,
        /// so the view and binding stay attached to the same instance.
        /// </summary>
        private List<DirectoryEntry> _contacts = null;
        /// <summary>
        /// Snapshot taken when a cell edit begins, compared with the edited contact afterwards to
        /// decide whether to save.
        /// </summary>
        private DirectoryEntry _oldContact = null;

        /// <summary>
        /// Order matters: the handler and list must exist before RefreshPage reads them, and the
        /// view must be taken over the same list the grid is bound to.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _handler = new PhonebookHandler();
            _contacts = new List<DirectoryEntry>();
            ContactsGrid.ItemsSource = _contacts;
            view = CollectionViewSource.GetDefaultView(_contacts);
            RefreshPage(null);  
        }

        /// <summary>
        /// Reloads all directories from the handler and rebuilds the tree. With a non-null
        /// activeDirectory, DrawTreeItem selects the matching item and expands its ancestors; with
        /// null, the first root item is selected. When there are no directories the grid is
        /// emptied, and new rows are turned off if the handler returned null.
        /// </summary>
        private void RefreshPage(SylaraIPPhoneDirectory activeDirectory)
        {
            _activeDirectory = activeDirectory;
            _directorys = _handler.GetDirectorys();
            // Clearing first keeps the tree from holding the old items beside the rebuilt ones.
            dirsTree.Items.Clear();
            if (_directorys != null && _directorys.Count > 0)
            {
                DirectorysRender(_activeDirectory);
                if (_activeDirectory == null)
                {
                    // This item already has its handlers bound, so setting IsSelected raises
                    // TreeViewItemSelected, which renders contacts before ContactsRender below
                    // runs again.
                    var item = dirsTree.Items[0] as TreeViewItem;
                    item.IsSelected = true;
                    _inRoot = false;
                }
                ContactsRender();
            }
            else
            {
                if (view != null)
                {
                    _contacts.Clear();
                    // Setting ItemsSource to null and back makes the grid read the list again,
                    // since the list itself sends no change notice.
                    ContactsGrid.ItemsSource = null;
                    ContactsGrid.ItemsSource = _contacts;
                    // A null result means no directory list at all, so there is no directory a new
                    // row could belong to.
                    if (_directorys == null) ContactsGrid.CanUserAddRows = false;
                    view.Refresh();
                }
            }

            // 绑定右键菜单
            dirsTree.MouseRightButtonDown += new MouseButtonEventHandler(TreeViewItemMouseDown);
            // A left click reaching the tree marks the root as the context; TreeViewItemSelected
            // sets _inRoot back to false when an item becomes selected.
            dirsTree.MouseLeftButtonDown += (object sender, MouseButtonEventArgs e) =>
            {
                _inRoot = true;
                dirsTree.Focus();
            };

            // Rebuilds the move-target combo box from the fresh tree, leaving out the selected
            // directory.
            InitDirCBox(_directorys);
        }

        // 获取当前目录
        private SylaraIPPhoneDirectory GetCurrentDirectory()
        {
            // Prefers the directory tagged on the selected tree item. Otherwise it looks up
            // _activeDirectory by id in the freshly loaded _directorys, so the object returned is
            // the one the tree holds. Returns null when neither is available.
            var item = dirsTree.SelectedItem as TreeViewItem;
            if (item != null)
            {
                SylaraIPPhoneDirectory activeDirectory = item.Tag as SylaraIPPhoneDirectory;
                return activeDirectory;
            }
            else if (_activeDirectory != null)
            {
                SylaraIPPhoneDirectory dir = _handler.FindDirectoryById(_activeDirectory.Id, _directorys);
                return dir;
            }
            else
                return null;
        }

        /// <summary>
        /// New-row entry is enabled only when a directory is current, because a new contact needs a
        /// directory id; with none, the grid is left as it was.
        /// </summary>
        private void ContactsRender()
        {
            var dir = GetCurrentDirectory();
            if (dir != null)
            {
                ContactsGrid.CanUserAddRows = true;
                RefreshContacts(dir);
            }
        }

        /// <summary>
        /// Replaces the grid's contents with the directory's entries, or with nothing when the
        /// array is null or empty. It then rebinds the grid and rewrites the selected tree item's
        /// count.
        /// </summary>
        private void RefreshContacts(SylaraIPPhoneDirectory directory)
        {
            if (directory.DirectoryEntries != null && directory.DirectoryEntries.Length != 0)
            {
                _contacts.Clear();
                _contacts.AddRange(directory.DirectoryEntries);
            } else
            {
                _contacts.Clear();
            }

            if (view != null)
            {
                ContactsGrid.ItemsSource = null;
                ContactsGrid.ItemsSource = _contacts;
                view.Refresh();
            }

            RefreshCurrentDirectory();
        }

        // 新增联系人
        private bool AddContact(DirectoryEntry contact)
        {
            // Rejects a contact whose Name and Telephone both equal those of an existing entry in
            // the current directory, saves it through the handler, and then appends the handler's
            // copy to the directory's array. Returns false on a duplicate or a failed save, which
            // makes CommittingNewRow cancel the row. With no current directory it returns true
            // without saving anything.
            var dir = GetCurrentDirectory();
            if (dir != null)
            {
                List<DirectoryEntry> list = new List<DirectoryEntry>();
                List<DirectoryEntry> dirEntry;
                // 检查是否有重复联系人
                if (dir.DirectoryEntries != null && dir.DirectoryEntries.Length != 0)
                {
                    foreach (var dirE in dir.DirectoryEntries)
                    {
                        if (dirE.Name == contact.Name && dirE.Telephone == contact.Telephone)
                        {
                            UMessageBox.show(LangUtils.GetDynamicString("MSG_SAME_CTT"));
                            return false;
                        }
                    }
                }

                // The contact must carry its directory id before the handler stores it.
                contact.Did = dir.Id;
                list.Add(contact);
                //新增
                if (!_handler.AddContacts(list)) return false;
                LogInfoHandler.AddLog("MSG_ADD_CTT", contact.Name);
                //更新
                contact = _handler.GetLastContact();
                dirEntry = new List<DirectoryEntry>();
                // Arrays cannot grow, so existing entries are copied into a list, the new one is
                // appended, and a new array is assigned; 3 existing entries become 4.
                if (dir.DirectoryEntries != null && dir.DirectoryEntries.Length != 0) dirEntry.AddRange(dir.DirectoryEntries);
                dirEntry.Add(contact);
                dir.DirectoryEntries = dirEntry.ToArray();

                RefreshCurrentDirectory();
            }
            return true;
        }

        // 修改联系人
        private void ContactChange(DirectoryEntry contact)
        {
            // Sends one edited contact to the handler and logs only when the handler reports
            // success. The directory lookup only gates the call, and nothing local is updated
            // because the grid already holds the edited object.
            var dir = GetCurrentDirectory();
            if (dir != null)
            {
                List<DirectoryEntry> list = new List<DirectoryEntry>();
                list.Add(contact);
                if (_handler.ModifyContacts(list)) LogInfoHandler.AddLog("MSG_MODIFY_CTT", contact.Name);
            }
        }

        // 联系人导入
        private void ImportContacts(object sender, RoutedEventArgs e)
        {
            // Reads contacts from an .xml, .csv or .vcf file the user picks, drops duplicates
            // within the file and against the current directory, stores the rest, and reloads the
            // directory's entries from the handler.
            var dir = GetCurrentDirectory();
            if (dir != null)
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                string str = LangUtils.GetDynamicString("STR_FILE_PB");
                // The three filter entries share one label and differ only in the file pattern.
                openFileDialog.Filter = str + "|*.xml|" + str + "|*.csv|" + str + "|*.vcf";
                if ((bool)openFileDialog.ShowDialog())
                {
                    string fileName = openFileDialog.FileName;
                    try
                    {
                        List<DirectoryEntry> importedContacts = null;
                        // Path.GetExtension keeps the dot and the file's letter case, and the
                        // switch is case-sensitive, so only lower-case extensions match; any other
                        // leaves importedContacts null and the method returns.
                        switch (Path.GetExtension(fileName))
                        {
                            case ".xml":
                                XmlUtils xmlUtils = new XmlUtils(fileName);
                                importedContacts = xmlUtils.GetContacts();
                                break;
                            case ".csv":
                                CsvUtils csvUtils = new CsvUtils(fileName);
                                importedContacts = csvUtils.GetContacts();
                                break;
                            case ".vcf":
                                VcfUtils vcfUtils = new VcfUtils(fileName);
                                importedContacts = vcfUtils.GetContacts();
                                break;
                        }
                        if (importedContacts == null || importedContacts.Count == 0) return;
                        // ContactComparer decides equality, so repeats inside the file collapse to
                        // one contact before directory ids are assigned.
                        importedContacts = importedContacts.Distinct(new ContactComparer()).ToList<DirectoryEntry>();

                        // 重绑所属目录
                        foreach (var cont in importedContacts)
                        {
                            // Every imported contact is given the current directory's id.
                            cont.Did = dir.Id;
                        }
                        // 去重
                        if (dir.DirectoryEntries != null && dir.DirectoryEntries.Length != 0)
                        {
                            // Existing entries that the comparer matches to imported ones are
                            // subtracted; a file of 5 contacts, 2 of which match existing entries,
                            // stores 3.
                            var duplicate = new List<DirectoryEntry>(dir.DirectoryEntries).Intersect(importedContacts, new ContactComparer());
                            importedContacts = importedContacts.Except(duplicate, new ContactComparer()).ToList<DirectoryEntry>();
                        }

                        if (_handler.AddContacts(importedContacts)) LogInfoHandler.AddLog("MSG_IMPORT_CTT", null);
                        // After storing, the directory's array is replaced with what the handler
                        // now returns for its id; if that call returns null the old array is kept.
                        var newContacts = _handler.GetContacts(dir.Id);
                        if (newContacts != null) dir.DirectoryEntries = newContacts.ToArray();
                        RefreshContacts(dir);
                    }
                    catch (Exception fe)
                    {
                        // Any exception from reading, parsing or storing is shown to the user by
                        // its message instead of propagating.
                        UMessageBox.show(fe.Message);
                    }
                }
            }
        }

        // 联系人导出
        private void ExportContacts(object sender, RoutedEventArgs e)
        {
            // Writes contacts to an XML file. It uses the handler's contacts for id 0 when the
            // tree background was clicked last or no directory is current, and otherwise the
            // selected directory's local entries.
            var dir = GetCurrentDirectory();
            // 保存到文件
            var saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = LangUtils.GetDynamicString("STR_FILE_PB") + "|*.xml";
            saveFileDialog.AddExtension = true;

            if (_inRoot || dir == null)
            {
                saveFileDialog.FileName = LangUtils.GetDynamicString("STR_FILE_PB") + ".xml";
            }
            else
            {
                // The suggested file name is prefixed with the directory's name and an underscore.
                saveFileDialog.FileName = dir.Prompt + "_" + LangUtils.GetDynamicString("STR_FILE_PB") + ".xml";
            }

            if (saveFileDialog.ShowDialog() == true)
            {
                XmlDocument doc = null;
                // 显示根目录
                if (_inRoot || dir == null)
                {
                    // When only _inRoot is set, dir can still be non-null, and its Prompt is
                    // passed although the contacts come from id 0.
                    doc = XmlUtils.CreateContacts(null, dir == null ? null : dir.Prompt, _handler.GetContacts(0), 0);
                } else
                {
                    // A null entries array becomes an empty list, so CreateContacts always
                    // receives a list.
                    var contacts = dir.DirectoryEntries == null ? new List<DirectoryEntry>() : new List<DirectoryEntry>(dir.DirectoryEntries);
                    doc = XmlUtils.CreateContacts(null, dir.Prompt, contacts, 0);
                }
                doc.Save(saveFileDialog.FileName);
            }
        }

        /// <summary>
        /// After confirmation, collects the ids of every contact shown in the grid (the current
        /// directory's entries), deletes them through the handler, and empties the directory
        /// locally.
        /// </summary>
        private void CleanContacts(object sender, RoutedEventArgs e)
        {
            if (UMessageBox.show(LangUtils.GetDynamicString("STR_WARN"), LangUtils.GetDynamicString("MSG_CLEAN_WARN"), LangUtils.GetDynamicString("STR_YES"), LangUtils.GetDynamicString("STR_NO"), false))
            {
                List<int> ids = new List<int>();
                foreach (DirectoryEntry contact in _contacts)
                {
                    // Null items in the list are skipped rather than adding an id.
                    if (contact != null) ids.Add(contact.Id);
                }
                var dir = GetCurrentDirectory();   
                if (dir == null) return;
                if (_handler.DeleteContacts(ids)) LogInfoHandler.AddLog("MSG_DEL_ALLCTT", dir.Prompt);
                // The local array is set to null whether or not the handler reported success, so
                // the grid and the tree count both show zero.
                dir.DirectoryEntries = null;                
                RefreshContacts(dir);
            }
        }

        private void DeleteContacts(object sender, RoutedEventArgs e)
        {  
            // With no rows selected there is nothing to delete, and no prompt is shown.
            if (ContactsGrid.SelectedItems.Length == 0) return;
            if (UMessageBox.show(LangUtils.GetDynamicString("STR_WARN"), LangUtils.GetDynamicString("MSG_DEL_WARN"), LangUtils.GetDynamicString("STR_YES"), LangUtils.GetDynamicString("STR_NO"), false))
            {
                List<int> ids = new List<int>();
                // Each selected contact has its id collected and is removed from _contacts; the
                // loop walks the grid's SelectedItems, not _contacts.
                foreach (DirectoryEntry contact in ContactsGrid.SelectedItems)
                {
                    if (contact != null)
                    {
                        ids.Add(contact.Id);
                        _contacts.Remove(contact);
                    }
                }
                if (_handler.DeleteContacts(ids)) LogInfoHandler.AddLog("MSG_DEL_CTT", ids.Count + "");
                var dir = GetCurrentDirectory();
                if (dir == null) return;
                // The directory's array is rebuilt from the trimmed list, and RefreshContacts then
                // refills _contacts from it and updates the count.
                dir.DirectoryEntries = _contacts.ToArray();               
                RefreshContacts(dir);
            }
        }

        // 联系人移动
        private void MoveContacts(object sender, RoutedEventArgs e)
        {
            // Gives every selected grid contact the id of the directory picked in DirCBox, saves
            // them in one handler call, and then rebuilds the whole page with no active directory,
            // so the first root item is selected afterwards.
            var comboItem = DirCBox.SelectedItem as ComboBoxItem;
            if (comboItem == null || _contacts == null) return;

            var dir = comboItem.Tag as SylaraIPPhoneDirectory;
            // 更新联系人所属分区id
            List<DirectoryEntry> contacts = new List<DirectoryEntry>();
            foreach (DirectoryEntry contact in ContactsGrid.SelectedItems)
            {
                contact.Did = dir.Id;
                contacts.Add(contact);
            }
            _handler.ModifyContacts(contacts);

            RefreshPage(null);
        }

        // 分区初始化
        private void InitDirCBox(SylaraIPPhoneDirectoryList directorysList)
        {
            // Flattens the whole tree and fills DirCBox with every directory except the selected
            // one, so the source directory is never offered as a move target.
            List<SylaraIPPhoneDirectory> list = new List<SylaraIPPhoneDirectory>();
            SylaraIPPhoneDirectory exceptDir = null;
            TreeViewItem item = dirsTree.SelectedItem as TreeViewItem;
            if (item != null) exceptDir = item.Tag as SylaraIPPhoneDirectory;
            // 深度遍历加入分区列表
            GetDirectorys(list, directorysList);

            DirCBox.Items.Clear();
            foreach (SylaraIPPhoneDirectory dir in list)
            {
                // 排除源分区
                if (exceptDir != null && exceptDir.Id == dir.Id) continue;

                ComboBoxItem cbi = new ComboBoxItem();
                cbi.Content = dir.Prompt;
                cbi.Tag = dir;
                DirCBox.Items.Add(cbi);
            }
        }

        // 获取所有分区
        private void GetDirectorys(List<SylaraIPPhoneDirectory> list, SylaraIPPhoneDirectoryList directorys)
        {
            // Pre-order walk that appends each directory before its subdirectories. For root A
            // with children B and C, and B with child D, the list is A, B, D, C.
            if (directorys == null) return;
            foreach (SylaraIPPhoneDirectory dir in directorys)
            {
                list.Add(dir);
                if (dir.SubDirectorys != null)
                {
                    GetDirectorys(list, dir.SubDirectorys);
                }
            }
        }

        #region treeView渲染方法

        // 分区目录渲染
        private void DirectorysRender(SylaraIPPhoneDirectory activeDirectory)
        {
            // Adds one top-level item per root directory; DrawTreeItem handles the nesting below
            // each one.
            foreach (var directory in _directorys)
            {
                DrawTreeItem(dirsTree.Items, directory, activeDirectory);
            }
        }

        // 更新当前目录显示
        private void RefreshCurrentDirectory()
        {
            // Rewrites the selected item's header as the name, two spaces and the entry count in
            // parentheses, so a directory with 3 entries reads "Name  (3)". It must run after the
            // directory's array has been updated.
            TreeViewItem item = dirsTree.SelectedItem as TreeViewItem;
            if (item != null)
            {
                SylaraIPPhoneDirectory dir = item.Tag as SylaraIPPhoneDirectory;
                item.Header = dir.Prompt + "  (" + (dir.DirectoryEntries == null ? 0 : dir.DirectoryEntries.Length) + ")";
            }
        }

        // 生成目录
        public void DrawTreeItem(ItemCollection parent, SylaraIPPhoneDirectory directory, SylaraIPPhoneDirectory activeDirectory)
        {
            // Builds one item with the name-and-count header and tags it with its directory. It
            // selects the item if it is the active directory, or expands it if the active
            // directory lies below it. It then recurses into children, binds the event handlers,
            // and only then adds the item to the parent collection.
            TreeViewItem item = new TreeViewItem();
            item.Header = directory.Prompt + "  (" + (directory.DirectoryEntries == null ? 0 : directory.DirectoryEntries.Length) + ")";
            item.Tag = directory;
            // 激活指定目录
            if (activeDirectory != null)
            {
                // Selection is set before TreeViewItemBind runs and before the item is in the
                // tree, so it does not fire TreeViewItemSelected here.
                if (directory.Id == activeDirectory.Id) item.IsSelected = true;
                else if (ContainDirectory(directory, activeDirectory)) item.IsExpanded = true;
            }
            if (directory.SubDirectorys != null && directory.SubDirectorys.Count > 0)
            {
                foreach (var dir in directory.SubDirectorys)
                {
                    DrawTreeItem(item.Items, dir, activeDirectory);
                }
            }
            TreeViewItemBind(item);
            parent.Add(item);
        }

        // 判断是否包含目录
        private bool ContainDirectory(SylaraIPPhoneDirectory directory, SylaraIPPhoneDirectory activeDirectory)
        {
            // Depth-first search of all descendants, not the directory itself, for one whose Id
            // equals the active directory's; this is what expands every ancestor of the active
            // item.
            if (directory.SubDirectorys == null || directory.SubDirectorys.Count == 0) return false;
            else
            {
                foreach (var dir in directory.SubDirectorys)
                {
                    if (dir.Id == activeDirectory.Id) return true;
                    else if (dir.SubDirectorys != null && dir.SubDirectorys.Count > 0)
                    {
                        bool breturn = ContainDirectory(dir, activeDirectory);
                        if (breturn) return breturn;
                    }
                }
                return false;
            }
        }

        // 判断是否包含联系人
        private bool ContainContacts(SylaraIPPhoneDirectory directory)
        {
            // True when the directory or any descendant has at least one entry in its local array;
            // DelDirectory uses it to decide whether to warn.
            if (directory.DirectoryEntries != null && directory.DirectoryEntries.Length != 0) return true;
            else
            {
                if (directory.SubDirectorys != null && directory.SubDirectorys.Count > 0)
                {
                    foreach (var dir in directory.SubDirectorys)
                    {
                        bool breturn = ContainContacts(dir);
                        if (breturn) return breturn;
                    }
                }
                return false;
            }
        }

        // 新建目录超链
        private void CreateNewTreeViewItem(ItemCollection parent, SylaraIPPhoneDirectory parentDirectory)
        {
            // Appends an item whose header is an editable TextBox. The name is checked and saved
            // when the box loses focus, not when the item is created.
            TreeViewItem newItem = new TreeViewItem();
            StackPanel stackPanel = new StackPanel();
            TextBox txtBox = new TextBox();
            string defStr = LangUtils.GetDynamicString("STR_DIR_NEW");
            txtBox.Text = defStr;
            txtBox.MaxLength = PROMPT_MAX_LEN;
            // Focus and selection wait for Loaded, after the TextBox is in the visual tree; the
            // LostFocus handler is attached in the same callback.
            txtBox.Loaded += new RoutedEventHandler(delegate (object sender, RoutedEventArgs e)
            {
                txtBox.Select(0, defStr.Length);
                txtBox.Focus();
                txtBox.LostFocus += (object o, RoutedEventArgs args) =>
                {
                    string dirName = txtBox.Text.Trim();
                    // A null parent means a root directory, stored with parent id 0.
                    int parentId = parentDirectory != null ? parentDirectory.Id : 0;
                    // 检测分区是否重名
                    List<SylaraIPPhoneDirectory> list = _handler.GetDirectorysByPid(parentId);
                    // A name equal to a sibling's under the same parent is refused with a warning
                    // and nothing is saved, so the TextBox header stays in place.
                    if (list != null && list.Count(p => p.Prompt == dirName) > 0)
                    {
                        //重复
                        UMessageBox.show(LangUtils.GetDynamicString("STR_WARN"), LangUtils.GetDynamicString("MSG_DIRECTORY_REPEAT"), LangUtils.GetDynamicString("STR_YES"), LangUtils.GetDynamicString("STR_NO"), false);
                    }
                    else
                    {
                        // 写入数据库
                        SylaraIPPhoneDirectoryList insertDirectoryList = new SylaraIPPhoneDirectoryList();
                        SylaraIPPhoneDirectory directory = new SylaraIPPhoneDirectory();
                        // A name that is empty after trimming falls back to the default text.
                        directory.Prompt = dirName.Length > 0 ? dirName : defStr;
                        directory.Pid = parentId;
                        // The user id comes from the process-wide MemoryCache entry
                        // ApplicationUserId; Convert.ToInt32 turns a missing (null) entry into 0.
                        directory.Uid = Convert.ToInt32(System.Runtime.Caching.MemoryCache.Default["ApplicationUserId"]);
                        insertDirectoryList.Add(directory);
                        _handler.AddDirectorys(insertDirectoryList);

                        // 获取 insertId
                        directory = _handler.GetLastDirectory();

                        // 写入树菜单
                        newItem.Header = dirName + "  (0)";
                        newItem.Tag = directory;
                        TreeViewItemBind(newItem);

                        // 写入日志
                        LogInfoHandler.AddLog("MSG_ADD_TREEITEM", dirName);

                        // 刷新分区列表
                        InitDirCBox(_handler.GetDirectorys());
                    }
                };
            });

            stackPanel.Children.Add(txtBox);
            newItem.Header = stackPanel;
            parent.Add(newItem);
        }

        // 删除目录
        private void DelDirectory(object sender, RoutedEventArgs e)
        {
            // Deletes the selected directory, warning first if it or any descendant holds
            // contacts. It then rebuilds the page with the parent reselected, or with the first
            // root item when the deleted directory was at root.
            TreeViewItem selectItem = dirsTree.SelectedItem as TreeViewItem;
            if (selectItem != null)
            {
                SylaraIPPhoneDirectory directory = selectItem.Tag as SylaraIPPhoneDirectory;

                //提示警告
                if (ContainContacts(directory))
                {
                    if (!UMessageBox.show(LangUtils.GetDynamicString("STR_WARN"), LangUtils.GetDynamicString("MSG_CONTAIN_CTT"), LangUtils.GetDynamicString("STR_YES"), LangUtils.GetDynamicString("STR_NO"), false))
                    {
                        return;
                    }
                }

                //删除
                List<int> delDirectoryList = new List<int>() { directory.Id };
                _handler.DeleteDirectorys(delDirectoryList);

                TreeViewItem parent = selectItem.Parent as TreeViewItem;
                if (parent != null)
                {
                    // The item is removed before RefreshPage rebuilds the tree from the handler.
                    parent.Items.Remove(selectItem);
                    RefreshPage(parent.Tag as SylaraIPPhoneDirectory);
                }
                else
                {
                    RefreshPage(null);
                }

                LogInfoHandler.AddLog("MSG_DEL_TREEITEM", directory.Prompt);
            }
        }

        private void AddDirectory(object sender, RoutedEventArgs e)
        {
            // A context-menu item carries in its Tag whether the menu was opened on the tree
            // background; any other sender counts as not root.
            bool inRoot = false;
            if (sender.GetType() == typeof(MenuItem))
            {
                MenuItem menuItem = sender as MenuItem;
                inRoot = (bool)menuItem.Tag;
            }

            TreeViewItem selection = dirsTree.SelectedItem as TreeViewItem;
            // New directories go at root when asked or when nothing is selected. Otherwise they go
            // under the selected item, which is expanded so the new TextBox is visible.
            if (inRoot || selection == null)
            {
                CreateNewTreeViewItem(dirsTree.Items, null);
            }
            else
            {
                SylaraIPPhoneDirectory father = selection.Tag as SylaraIPPhoneDirectory;
                selection.IsExpanded = true;
                CreateNewTreeViewItem(selection.Items, father);
            }
        }

        // 修改目录
        private void ModifyDirectory(object sender, RoutedEventArgs e)
        {
            // Same inline-edit pattern as creation: the header becomes a TextBox with the old name
            // selected, and the rename is checked and saved on LostFocus.
            TreeViewItem item = dirsTree.SelectedItem as TreeViewItem;
            if (item != null)
            {
                SylaraIPPhoneDirectory directory = item.Tag as SylaraIPPhoneDirectory;
                StackPanel stackPanel = new StackPanel();
                TextBox txtBox = new TextBox();
                string oldPrompt = directory.Prompt;
                txtBox.Text = oldPrompt;
                txtBox.MaxLength = PROMPT_MAX_LEN;
                txtBox.Loaded += new RoutedEventHandler(delegate (object o, RoutedEventArgs args)
                {
                    txtBox.Select(0, oldPrompt.Length);
                    txtBox.Focus();
                    txtBox.LostFocus += (object obj, RoutedEventArgs ea) =>
                    {
                        string dirName = txtBox.Text.Trim();
                        // 检测分区是否重名
                        List<SylaraIPPhoneDirectory> list = _handler.GetDirectorysByPid(directory.Pid);
                        // The directory itself is excluded, so keeping the same name is not
                        // reported as a duplicate.
                        if (list != null && list.Count(p => p.Prompt == dirName && p.Id != directory.Id) > 0)
                        {
                            //重复
                            UMessageBox.show(LangUtils.GetDynamicString("STR_WARN"), LangUtils.GetDynamicString("MSG_DIRECTORY_REPEAT"), LangUtils.GetDynamicString("STR_YES"), LangUtils.GetDynamicString("STR_NO"), false);
                        }
                        else
                        {
                            //写入数据库
                            if (dirName.Length > 0)
                            {
                                SylaraIPPhoneDirectoryList dirList = new SylaraIPPhoneDirectoryList();
                                directory.Prompt = txtBox.Text.Trim();
                                directory.Uid = Convert.ToInt32(System.Runtime.Caching.MemoryCache.Default["ApplicationUserId"]);
                                dirList.Add(directory);
                                _handler.ModifyDirectorys(dirList);
                                item.Header = txtBox.Text + "  (" + (directory.DirectoryEntries == null ? 0 : directory.DirectoryEntries.Length) + ")";
                            }
                            else
                            {
                                item.Header = oldPrompt + "  (" + (directory.DirectoryEntries == null ? 0 : directory.DirectoryEntries.Length) + ")";
                            }

                            //写入日志
                            if (oldPrompt != dirName) LogInfoHandler.AddLog("MSG_MODIFY_TREEITEM", oldPrompt + "," + dirName);

                            // 刷新分区列表
                            InitDirCBox(_handler.GetDirectorys());
                        }
                    };
                });
                stackPanel.Children.Add(txtBox);
                item.Header = stackPanel;
            }
        }

        // 导出目录
        private void ExportDir(object sender, RoutedEventArgs e)
        {
            // Opens a window to get a URL and does the export in its SetSrvUrlEvent callback, so
            // nothing is written until that event fires. The callback captures sender and reads
            // the tree selection at that later time.
            SettingSrvUrl settingSrvUrl = new SettingSrvUrl();
            settingSrvUrl.Show();
            settingSrvUrl.SetSrvUrlEvent += (string url) =>
            {
                bool inRoot = false;
                if (sender.GetType() == typeof(MenuItem))
                {
                    MenuItem menuItem = sender as MenuItem;
                    inRoot = (bool)menuItem.Tag;
                }

                string filename = null;
                SylaraIPPhoneDirectory directory = null;
                TreeViewItem item = dirsTree.SelectedItem as TreeViewItem;
                // The whole tree is exported when the menu came from the background, the
                // background was clicked last, or nothing is selected; otherwise only the selected
                // directory is passed to CreateMenu.
                if (inRoot || _inRoot || item == null)
                {
                    filename = LangUtils.GetDynamicString("STR_ROOT");
                }
                else
                {
                    directory = item.Tag as SylaraIPPhoneDirectory;
                    filename = directory.Prompt;
                }

                // 保存到文件
                var save = new SaveFileDialog();
                save.Filter = LangUtils.GetDynamicString("STR_DIR") + "|*.xml";
                save.FileName = filename + "_" + LangUtils.GetDynamicString("STR_DIR") + ".xml";
                save.AddExtension = true;

                if (save.ShowDialog() == true)
                {
                    XmlDocument doc = null;
                    if (inRoot || _inRoot || item == null)
                    {
                        doc = XmlUtils.CreateMenu(url, null, 0);
                    }
                    else
                    {
                        doc = XmlUtils.CreateMenu(url, directory, 0);
                    }
                    doc.Save(save.FileName);
                }
            };
        }
        #endregion

        #region treeView交互方法

        // tree view item 公用方法
        private void TreeViewItemBind(TreeViewItem item)
        {
            // Every item gets the same four handlers, whether built by DrawTreeItem or created by
            // CreateNewTreeViewItem.
            item.MouseRightButtonDown += new MouseButtonEventHandler(TreeViewItemMouseDown);
            item.Selected += new RoutedEventHandler(TreeViewItemSelected);
            item.MouseEnter += new MouseEventHandler(EnterTreeViewItem);
            item.MouseLeave += new MouseEventHandler(LeaveTreeViewItem);
        }

        // 右键菜单
        private void TreeViewItemMouseDown(object sender, RoutedEventArgs e)
        {
            // Builds the context menu for a right click: on the tree itself only add and export
            // are offered, and on an item delete and edit are added. Marking the item's event
            // handled stops it bubbling to the tree's own handler, which would otherwise rebuild
            // the menu as root.
            bool inRoot = false;
            if (sender.GetType() == typeof(TreeView))
            {
                inRoot = true;
            }
            else if (sender.GetType() == typeof(TreeViewItem))
            {
                TreeViewItem item = sender as TreeViewItem;
                if (item != null)
                {
                    item.Focus();
                    e.Handled = true;
                }
            }

            var menu = new ContextMenu();
            string[] authority = null;
            if (inRoot)
            {
                authority = new[] { LangUtils.GetDynamicString("STR_ADD"), LangUtils.GetDynamicString("STR_EXPORT") };
            }
            else
            {
                authority = new[] { LangUtils.GetDynamicString("STR_ADD"), LangUtils.GetDynamicString("STR_DEL"), LangUtils.GetDynamicString("STR_EDIT"), LangUtils.GetDynamicString("STR_EXPORT") };
            }

            foreach (string s in authority)
            {
                MenuItem menuItem = new MenuItem();
                menuItem.Header = s;
                // The Tag passes the root flag on to AddDirectory and ExportDir.
                menuItem.Tag = inRoot;
                menuItem.Click += (object o, RoutedEventArgs args) =>
                {
                    var m = args.OriginalSource as MenuItem;
                    // Dispatch compares the header with the localized strings again, so the four
                    // labels must differ in the current language.
                    if (m.Header.Equals(LangUtils.GetDynamicString("STR_ADD")))
                        AddDirectory(o, null);
                    else if (m.Header.Equals(LangUtils.GetDynamicString("STR_DEL")))
                        DelDirectory(o, null);
                    else if (m.Header.Equals(LangUtils.GetDynamicString("STR_EDIT")))
                        ModifyDirectory(o, null);
                    else if (m.Header.Equals(LangUtils.GetDynamicString("STR_EXPORT")))
                        ExportDir(o, null);
                };
                menu.Items.Add(menuItem);
            }
            // The menu is assigned to the tree, not to the item, so each right click replaces the
            // previous menu.
            dirsTree.ContextMenu = menu;
        }

        // 选中状态
        private void TreeViewItemSelected(object sender, RoutedEventArgs e)
        {
            // Handling the event stops it bubbling to ancestor items, whose own Selected handlers
            // would otherwise run with the ancestor as sender. Selection then switches the grid to
            // the item's directory and rebuilds the move list without it.
            TreeViewItem item = sender as TreeViewItem;
            if (item != null)
            {
                item.Focus();
                e.Handled = true;
            }
            _inRoot = false;
            ContactsRender();

            // 刷新分区列表
            InitDirCBox(_handler.GetDirectorys());
        }

        // 鼠标悬停事件
        private void EnterTreeViewItem(object sender, RoutedEventArgs e)
        {
            // A tooltip showing Title and CreateTime, separated by three spaces, is set only when
            // at least one of them is non-empty; LeaveTreeViewItem clears it.
            TreeViewItem item = sender as TreeViewItem;
            if (item != null)
            {
                SylaraIPPhoneDirectory directory = item.Tag as SylaraIPPhoneDirectory;
                if (directory != null && ((directory.Title != null && directory.Title.Length > 0) || (directory.CreateTime != null && directory.CreateTime.Length > 0)))
                {
                    ToolTip toolTip = new ToolTip();
                    toolTip.Content = directory.Title + "   " + directory.CreateTime;
                    item.ToolTip = toolTip;
                }
            }
        }

        // 鼠标离开事件
        private void LeaveTreeViewItem(object sender, RoutedEventArgs e)
        {
            TreeViewItem item = sender as TreeViewItem;
            if (item != null)
            {
                item.ToolTip = null;
            }
        }

        #endregion

        #region dataGrid事件

        private void CommittingNewRow(object sender, C1.WPF.DataGrid.DataGridEndingNewRowEventArgs e)
        {
            // A new row is stored only when both Name and Telephone are non-empty; otherwise, or
            // when AddContact refuses it, cancelling drops the row from the grid.
            DirectoryEntry contact = ((C1.WPF.DataGrid.DataGridRow)(e.NewRow)).DataItem as DirectoryEntry;
            if (contact.Name != null && contact.Telephone != null && contact.Name.Length > 0 && contact.Telephone.Length > 0)
            {
                // 新增
                if (!AddContact(contact)) e.Cancel = true;
            }
            else
            {
                e.Cancel = true;
            }
        }

        // 数字校验
        private void NumCheck(object sender, KeyEventArgs e)
        {
            // Columns are matched by their localized header text. A selected cell in the name or
            // group column ends the check and lets the key through, while cells in any other
            // column reach the digit filter below.
            foreach (C1.WPF.DataGrid.DataGridCell cell in ContactsGrid.Selection.SelectedCells)
            {
                string colText = cell.Column.GetColumnText();
                if (colText.Equals(LangUtils.GetDynamicString("STR_NAME")))
                {
                    return;
                }
                else if (colText.Equals(LangUtils.GetDynamicString("STR_GRP")))
                {
                    return;
                }
                else if (colText.Equals(LangUtils.GetDynamicString("STR_PHONE")))
                {
                    DirectoryEntry cont = cell.Row.DataItem as DirectoryEntry;
                    // A phone number already 39 characters long accepts no more keys but
                    // Backspace, Delete and the arrow keys.
                    if (cont.Telephone != null && cont.Telephone.Length >= 39
                        && e.Key != Key.Back && e.Key != Key.Delete && (e.Key < Key.Left || e.Key > Key.Down))
                    {
                        e.Handled = true;
                        return;
                    }
                }

                // Tab always passes, so the user can move between cells.
                if (e.Key == Key.Tab) return;
                // In the phone column only top-row and numpad digits, Backspace, Delete and the
                // arrow keys pass. Every other key is swallowed.
                if ((e.Key >= Key.D0 && e.Key <= Key.D9) || (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
                    || e.Key == Key.Back || e.Key == Key.Delete || (e.Key >= Key.Left && e.Key <= Key.Down))
                {
                    e.Handled = false;
                }
                else
                {
                    e.Handled = true;
                }
            }
        }

        private void OnCommittedRowEdit(object sender, C1.WPF.DataGrid.DataGridCellEventArgs e)
        {
            // Only contacts with a nonzero directory id are saved here, because new rows are
            // stored through CommittingNewRow. The save runs when PhoneBookUtils.CompareContact
            // returns true for the snapshot and the edited contact.
            DirectoryEntry contact = (DirectoryEntry)ContactsGrid.SelectedItem;
            if (contact != null && contact.Did != 0)
            {
                if (PhoneBookUtils.CompareContact(_oldContact, contact)) ContactChange(contact);
            } 
        }

        private void OnBeginningEdit(object sender, C1.WPF.DataGrid.DataGridBeginningEditEventArgs e)
        {
            DirectoryEntry contact = (DirectoryEntry)ContactsGrid.SelectedItem;
            // A Clone of the selected contact is kept in _oldContact for OnCommittedRowEdit to
            // compare with once the edit is committed.
            if (contact != null) _oldContact = contact.Clone();
        }
        #endregion
    }
}
