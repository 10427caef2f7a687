/*
 * Lets a user build and edit a solution tree in a WPF tree view: one root node kept as the first
 * entry of _solus, groups under the root, and layers under the groups. Button and context-menu
 * handlers create, open and save the root, and reorder, rename, add, remove and move nodes, all by
 * editing the nodes' Children collections through each node's Parent. Before a group or layer is
 * added, ExistName checks the name against the current tree, where layer names may carry an
 * '@'-separated project part. Saving goes through SaveSolu or SaveAsSolu, which remember their
 * target file in _coverPath or _savePath so that later saves reuse it.
 */
using DotSpatial.Controls;
using DotSpatial.Data;
using FirstFloor.ModernUI.Windows.Controls;
using Microsoft.Win32;
using Lorvatra;
using Lorvatra.Data;
using Lorvatra.Soly;
using ZalvaTia.Login;
using ZalvaTia.Resources;
using ZalvaTia.Resources.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Media;
using System.Windows.Media;
using System.Windows.Shapes;
using WF = System.Windows.Forms;
namespace ZalvaTia.MapSky.Controls.Views.Admin
{
    /// <summary>
    /// MakeSolution.xaml 的交互逻辑
    /// </summary>
    public partial class MakeSolution : UserControl
    {
        /// <summary>
        /// Target file for Save As. It stays null until the first Save As picks a folder, and New
        /// and Open clear it, so each solution's first Save As asks for a folder and later ones
        /// write to the same path.
        /// </summary>
        private string _savePath;
        /// <summary>
        /// File that Save overwrites. Open sets it to the opened file, the first Save of a new
        /// solution builds it from the chosen folder, and New clears it.
        /// </summary>
        private string _coverPath;
        /// <summary>
        /// Holds at most one root node, the current solution, because New and Open clear it before
        /// adding. Every handler reads index 0.
        /// </summary>
        private NodeCollectionClass _solus;
        /// <summary>
        /// Submenu for moving a layer to another group. Each time the context menu opens on a
        /// selected node, it is taken out and emptied, and it is rebuilt and re-added only for
        /// layers.
        /// </summary>
        private MenuItem moveToGroupMItem = new MenuItem
        {
            Name = "moveToGroup",
            Header = "移动到图层组"
        };

        /// <summary>
        /// Passed as owner to every dialog this control shows, and to LoginHelper.LoginValid before
        /// saving.
        /// </summary>
        public Window Owner { get; set; }

        /// <summary>
        /// Handlers are wired in code. upTopBtn and downBottomBtn share the one-step handlers,
        /// which tell the buttons apart by the sender's Name.
        /// </summary>
        public MakeSolution()
        {
            InitializeComponent();
            newBtn.Click += NewBtn_Click;
            openBtn.Click += OpenBtn_Click;
            saveBtn.Click += SaveBtn_Click;
            saveAsBtn.Click += SaveAsBtn_Click;
            upBtn.Click += UpBtn_Click;
            downBtn.Click += DownBtn_Click;
            upTopBtn.Click += UpBtn_Click;
            downBottomBtn.Click += DownBtn_Click;
            removeBtn.Click += RemoveBtn_Click;
            expandBtn.Click += ExpandBtn_Click;
            retractBtn.Click += RetractBtn_Click;
            soluTView.MouseRightButtonDown += SoluTView_MouseRightButtonDown;
            legendCMenu.Opened += LegendCMenu_Opened;
            addGroupMItem.Click += AddGroupMItem_Click;
            removeGroupMItem.Click += RemoveGroupMItem_Click;
            addExistedLayerMItem.Click += AddExistedLayerMItem_Click;
            addCustomLayerMItem.Click += AddLayerMItem_Click;
            removeLayerMItem.Click += RemoveLayerMItem_Click;
            reNameMItem.Click += ReNameMItem_Click;
            // The collection is created and bound once. New and Open clear and refill this same
            // instance rather than replacing it, so the tree view binding stays valid.
            _solus = new NodeCollectionClass();
            soluTView.ItemsSource = _solus;
        }
        /// <summary>
        /// Collapses only the root's direct children (the groups); the root and the layers keep
        /// their expansion state. Nothing happens when no solution is loaded.
        /// </summary>
        private void RetractBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_solus.Count > 0)
            {
                var proj = _solus[0];
                foreach (var node in proj.Children)
                {
                    node.IsExpanded = false;
                }
            }
        }
        /// <summary>
        /// Mirror of RetractBtn_Click: only the root's direct children are expanded.
        /// </summary>
        private void ExpandBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_solus.Count > 0)
            {
                var proj = _solus[0];
                foreach (var node in proj.Children)
                {
                    node.IsExpanded = true;
                }
            }
        }
        /// <summary>
        /// Batch delete over the groups and their layers. Selected nodes are gathered into a list
        /// first, so no Children collection is changed while it is being enumerated.
        /// </summary>
        private void RemoveBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_solus.Count > 0)
            {
                var proj = _solus[0];
                var selectedNodes = new List<NodeClass>();
                foreach (var node in proj.Children)
                {
                    if (node.IsSelected)
                    {
                        selectedNodes.Add(node);
                    }
                    foreach (var item in node.Children)
                    {
                        if (item.IsSelected)
                        {
                            selectedNodes.Add(item);
                        }
                    }
                }
                if (selectedNodes.Count > 0)
                {
                    // One confirmation covers the whole batch. If a group and one of its layers
                    // are both selected, the layer is removed from the group and the group from
                    // the root.
                    if (ModernDialog.ShowMessage("是否批量删除选中的数据？", "消息              ", MessageBoxButton.YesNo, Owner) == MessageBoxResult.Yes)
                    {
                        foreach (var item in selectedNodes)
                        {
                            item.Parent.Children.Remove(item);
                        }
                    }
                }
                else
                {
                    ModernDialog.ShowMessage("请选中需要批量删除的数据", "消息              ", MessageBoxButton.OK, Owner);
                }
            }
        }
        /// <summary>
        /// Adds one layer node per chosen .soly file under the selected node, named after the file
        /// without its extension and inserted at the top of that node's children. The menu item is
        /// shown for groups and hidden for layers and the root.
        /// </summary>
        private void AddExistedLayerMItem_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Title = "请选择要添加的数据";
            openFileDialog.Filter = "*.soly|*.soly";
            openFileDialog.Multiselect = true;
            if (openFileDialog.ShowDialog().Value)
            {
                var node = soluTView.SelectedItem as NodeClass;
                foreach (var path in openFileDialog.FileNames)
                {
                    var name = System.IO.Path.GetFileNameWithoutExtension(path);
                    // Each file is checked on its own. Duplicates are reported in one dialog each
                    // while the other files are still added, and a name added earlier in the same
                    // loop is seen by later checks.
                    if (!ExistName(name))
                    {
                        var child = new NodeClass(node)
                        {
                            Name = name
                        };
                        node.Children.Insert(0, child);
                    }
                    else
                    {
                        var tip = name;
                        // For the message, the '@project' part is dropped only when it equals the
                        // open solution's name. For example, 'roads@City' in solution 'City' is
                        // shown as 'roads', but in solution 'Town' the full name is shown.
                        if (name.Contains("@"))
                        {
                            var projName = name.Split('@')[1];
                            if (_solus[0].Name == projName)
                            {
                                tip = name.Split('@')[0];
                            }
                        }
                        ModernDialog.ShowMessage(string.Format("已存在名称：{0}", tip), "消息              ", MessageBoxButton.OK, Owner);
                    }
                }
            }
        }

        /// <summary>
        /// Walks up the visual tree from source until it reaches an element whose runtime type is
        /// exactly T, or returns null after passing the root. Subclasses of T do not match, because
        /// the types are compared for equality.
        /// </summary>
        private static DependencyObject VisualUpwardSearch<T>(DependencyObject source)
        {
            while (source != null && source.GetType() != typeof(T))
                source = VisualTreeHelper.GetParent(source);

            return source;
        }

        /// <summary>
        /// A right-click does not select a TreeViewItem by default. The item under the pointer is
        /// therefore selected before the menu opens, and LegendCMenu_Opened then reads SelectedItem
        /// to choose the visible items.
        /// </summary>
        private void SoluTView_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // e.OriginalSource is the innermost element that was hit, such as a text element
            // inside the item template, hence the upward search.
            var item = VisualUpwardSearch<TreeViewItem>(e.OriginalSource as DependencyObject) as TreeViewItem;
            if (item != null)
            {
                item.IsSelected = true;
                legendCMenu.IsOpen = true;
            }
        }
        /// <summary>
        /// Shows an input dialog with the current name filled in. The entered text, read from the
        /// dialog's _value after it closes, is applied only when ShowDialog returns true.
        /// </summary>
        private void ReName()
        {
            var node = soluTView.SelectedItem as NodeClass;
            if (node != null)
            {
                var subWin = new InputWindow("请输入名称", node.Name);
                subWin.Owner = Owner;
                if (subWin.ShowDialog().Value)
                {
                    node.Name = subWin._value;
                }
            }
        }
        private void ReNameMItem_Click(object sender, RoutedEventArgs e)
        {
            ReName();
        }
        /// <summary>
        /// Removes the selected node from its parent's children after confirmation.
        /// LegendCMenu_Opened shows this item only for layers.
        /// </summary>
        private void RemoveLayerMItem_Click(object sender, RoutedEventArgs e)
        {
            var node = soluTView.SelectedItem as NodeClass;
            if (node != null)
            {
                if (ModernDialog.ShowMessage("是否删除选中的图层？", "消息              ", MessageBoxButton.YesNo, Owner) == MessageBoxResult.Yes)
                {
                    node.Parent.Children.Remove(node);
                }
            }
        }

        /// <summary>
        /// Creates a layer under the selected group from a typed name, inserted first. On a
        /// duplicate, the message drops everything from the first '@' whatever the project part is,
        /// unlike AddExistedLayerMItem_Click.
        /// </summary>
        private void AddLayerMItem_Click(object sender, RoutedEventArgs e)
        {
            var node = soluTView.SelectedItem as NodeClass;
            if (node != null)
            {
                var win = new InputWindow("请输入图层名称", null);
                win.Owner = Owner;
                if (win.ShowDialog().Value)
                {
                    if (!ExistName(win._value))
                    {
                        var child = new NodeClass(node)
                        {
                            Name = win._value
                        };
                        node.Children.Insert(0, child);
                    }
                    else
                    {
                        var tip = win._value;
                        if (win._value.Contains("@"))
                        {
                            tip = win._value.Split('@')[0];
                        }
                        ModernDialog.ShowMessage(string.Format("已存在名称：{0}", tip), "消息              ", MessageBoxButton.OK, Owner);
                    }
                }
            }
        }

        /// <summary>
        /// Removing a group also drops its layers, since they live in its Children.
        /// </summary>
        private void RemoveGroupMItem_Click(object sender, RoutedEventArgs e)
        {
            var node = soluTView.SelectedItem as NodeClass;
            if (node != null)
            {
                if (ModernDialog.ShowMessage("是否删除选中的图层组？", "消息              ", MessageBoxButton.YesNo, Owner) == MessageBoxResult.Yes)
                {
                    node.Parent.Children.Remove(node);
                }
            }
        }

        /// <summary>
        /// Shown only for the root, so the new group goes at the top of the root's children.
        /// Through ExistName, a name such as 'roads' is refused if a group 'roads' exists, or a
        /// layer 'roads' or 'roads@&lt;solution name&gt;'.
        /// </summary>
        private void AddGroupMItem_Click(object sender, RoutedEventArgs e)
        {
            var node = soluTView.SelectedItem as NodeClass;
            if (node != null)
            {
                var win = new InputWindow("请输入图层组名称", null);
                win.Owner = Owner;
                if (win.ShowDialog().Value)
                {
                    if (!ExistName(win._value))
                    {
                        var child = new NodeClass(node)
                        {
                            Name = win._value
                        };
                        node.Children.Insert(0, child);
                    }
                    else
                    {
                        ModernDialog.ShowMessage(string.Format("已存在名称：{0}", win._value), "消息              ", MessageBoxButton.OK, Owner);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the name clashes with a group or layer of the open solution, and false
        /// when no solution is loaded. A layer without '@' is treated as belonging to the solution
        /// itself, so its project part becomes the root's name.
        /// </summary>
        private bool ExistName(string name)
        {
            var isExist = false;
            var plainName = name;
            var projName = string.Empty;
            if (name.Contains("@"))
            {
                plainName = name.Split('@')[0];
                // Names may take the form "name@project"; only the first two '@'-separated parts
                // are compared. "roads" has no project part, so it is compared against group names
                // and against the open solution's layers (no '@' suffix, or its name as suffix);
                // "roads@City" matches only layers whose suffix is "City".
                projName = name.Split('@')[1];
            }
            if (_solus.Count > 0)
            {
                var proj = _solus[0];
                foreach (var node in proj.Children)
                {
                    // Group names clash only with input that has no project part, so 'roads@City'
                    // never matches a group named 'roads'.
                    if (node.Name == plainName && string.IsNullOrEmpty(projName))
                    {
                        isExist = true;
                        break;
                    }
                    foreach (var child in node.Children)
                    {
                        var layerName = child.Name;
                        var layerProjName = proj.Name;
                        if (layerName.Contains("@"))
                        {
                            layerName = child.Name.Split('@')[0];
                            layerProjName = child.Name.Split('@')[1];
                        }
                        // An input with no project part falls back to the root's name. Likewise,
                        // input 'roads@City' matches a layer stored as plain 'roads' when the root
                        // is named 'City'.
                        if (layerName == plainName && (string.IsNullOrEmpty(projName) ? proj.Name : projName) == layerProjName)
                        {
                            isExist = true;
                            // This break leaves only the layer loop; the isExist check below then
                            // ends the group loop.
                            break;
                        }
                    }
                    if (isExist)
                    {
                        break;
                    }
                }
            }
            return isExist;
        }
        /// <summary>
        /// 移动到图层组
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LayerMoveToGroupItem_Click(object sender, RoutedEventArgs e)
        {
            var layer = soluTView.SelectedItem as NodeClass;
            var menuItem = (MenuItem)sender;
            if (layer != null)
            {
                var lyrType = layer.GetNodeType();
                if (lyrType == NodeClass.NodeType.layer)
                {
                    // The layer is detached first. The target group is then found through the old
                    // parent's parent (the root) as the first group whose name equals the clicked
                    // item's header.
                    layer.Parent.Children.Remove(layer);
                    var groupLayer = layer.Parent.Parent.Children.Where(group => group.Name == menuItem.Header.ToString()).FirstOrDefault();
                    // Parent is reassigned here, so later moves, removals and reorders, which all
                    // go through node.Parent.Children, act on the new group.
                    layer.Parent = groupLayer;
                    groupLayer.Children.Insert(0, layer);
                }
            }
        }/// <summary>
         /// 图例菜单的更新事件
         /// </summary>
         /// <param name="sender"></param>
         /// <param name="e"></param>
        private void LegendCMenu_Opened(object sender, RoutedEventArgs e)
        {
            //获取当前图例
            var node = soluTView.SelectedItem as NodeClass;
            // With a node selected, the move submenu is taken out and emptied so that only the
            // layer case rebuilds it. Rename is made visible for every node type.
            if (node != null)
            {
                //默认第目录隐藏移动图层至其他图层组父菜单
                legendCMenu.Items.Remove(moveToGroupMItem);
                moveToGroupMItem.Items.Clear();
                reNameMItem.Visibility = Visibility.Visible;
                //根据图例的类型让菜单显示相应的项
                var lyrType = node.GetNodeType();
                // A layer gets remove, rename and move; a group gets remove group and both
                // add-layer items; the root gets add group. The default case keeps the
                // visibilities left by the previous opening.
                switch (lyrType)
                {
                    case NodeClass.NodeType.layer:
                        addGroupMItem.Visibility = Visibility.Collapsed;    //新建图层组
                        removeGroupMItem.Visibility = Visibility.Collapsed; //删除图层组
                        addExistedLayerMItem.Visibility = Visibility.Collapsed;//添加已经存在的图层(soly) 
                        addCustomLayerMItem.Visibility = Visibility.Collapsed;//添加自定义图层(mildb) 
                        removeLayerMItem.Visibility = Visibility.Visible;//移除选中的图层 
                                                                         //重新生成移动至其他图层组菜单项
                        var groupItems = _solus.FirstOrDefault().Children.Where(group => group.Name != node.Parent.Name).Select(group => new MenuItem { Header = group.Name }).ToList();
                        // The targets are the root's groups whose name differs from the current
                        // parent's name. With groups A, B and C and the layer in B, the items are
                        // A and C. Each new item needs its click handler here because the list is
                        // rebuilt on every opening.
                        foreach (var mItem in groupItems)
                        {
                            mItem.Click += LayerMoveToGroupItem_Click;
                            moveToGroupMItem.Items.Add(mItem);
                        }
                        // Added at the end, so the submenu appears after the fixed items.
                        legendCMenu.Items.Add(moveToGroupMItem);
                        break;
                    case NodeClass.NodeType.group:
                        addGroupMItem.Visibility = Visibility.Collapsed;
                        removeGroupMItem.Visibility = Visibility.Visible;
                        addExistedLayerMItem.Visibility = Visibility.Visible;//添加已经存在的图层(soly) 
                        addCustomLayerMItem.Visibility = Visibility.Visible;//添加自定义图层(mildb) 
                        removeLayerMItem.Visibility = Visibility.Collapsed;
                        break;
                    case NodeClass.NodeType.project:
                        addGroupMItem.Visibility = Visibility.Visible;
                        removeGroupMItem.Visibility = Visibility.Collapsed;
                        addExistedLayerMItem.Visibility = Visibility.Collapsed;//添加已经存在的图层(soly) 
                        addCustomLayerMItem.Visibility = Visibility.Collapsed;//添加自定义图层(mildb) 
                        removeLayerMItem.Visibility = Visibility.Collapsed;
                        break;
                    default:
                        break;
                }
            }
            else
            {
                addGroupMItem.Visibility = Visibility.Collapsed;
                removeGroupMItem.Visibility = Visibility.Collapsed;
                addExistedLayerMItem.Visibility = Visibility.Collapsed;//添加已经存在的图层(soly) 
                addCustomLayerMItem.Visibility = Visibility.Collapsed;//添加自定义图层(mildb) 
                removeLayerMItem.Visibility = Visibility.Collapsed;
                reNameMItem.Visibility = Visibility.Collapsed;
            }
        }


        /// <summary>
        /// Moves the selected layer or group within its parent's children, one place down or, for
        /// downBottomBtn, to the end. With four siblings, index 1 goes to 2, or to 3. The root and
        /// nodes already last stay where they are.
        /// </summary>
        private void DownBtn_Click(object sender, RoutedEventArgs e)
        {
            var node = soluTView.SelectedItem as NodeClass;
            if (node != null)
            {
                var nodeType = node.GetNodeType();
                if (nodeType == NodeClass.NodeType.layer || nodeType == NodeClass.NodeType.group)
                {
                    var index = node.Parent.Children.IndexOf(node);
                    if (index < node.Parent.Children.Count - 1)
                    {
                        // The bottom button is recognised by its XAML Name, so that name must stay
                        // in step with this string.
                        if ((sender as Button).Name.Equals("downBottomBtn"))
                        {
                            node.Parent.Children.Move(index, node.Parent.Children.Count - 1);
                        }
                        else
                        {
                            node.Parent.Children.Move(index, index + 1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves within the parent's children, one place up or, for upTopBtn, to index 0. Index 2
        /// goes to 1, or to 0. Nodes already first stay where they are.
        /// </summary>
        private void UpBtn_Click(object sender, RoutedEventArgs e)
        {
            var node = soluTView.SelectedItem as NodeClass;
            if (node != null)
            {
                var nodeType = node.GetNodeType();
                if (nodeType == NodeClass.NodeType.layer || nodeType == NodeClass.NodeType.group)
                {
                    var index = node.Parent.Children.IndexOf(node);
                    if (index > 0)
                    {
                        if ((sender as Button).Name.Equals("upTopBtn"))
                        {
                            node.Parent.Children.Move(index, 0);
                        }
                        else
                        {
                            node.Parent.Children.Move(index, index - 1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Before the first save of a new solution, _coverPath is null, GetFileName returns null,
        /// and SaveSolu asks for a folder. Otherwise the user must confirm overwriting the known
        /// file.
        /// </summary>
        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_solus.Count > 0)
            {
                
                var fileName = System.IO.Path.GetFileName(_coverPath);
                if (string.IsNullOrEmpty(fileName))
                {
                    SaveSolu();
                }
                else
                {
                    if (ModernDialog.ShowMessage("是否覆盖解决方案：" + fileName + "？", "消息              ", MessageBoxButton.YesNo, Owner) == MessageBoxResult.Yes)
                    {
                        SaveSolu();
                    }

                }
            }
        }

        /// <summary>
        /// Skipped when no solution is loaded, since SaveAsSolu reads _solus[0].
        /// </summary>
        private void SaveAsBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_solus.Count > 0)
            {
                SaveAsSolu();
            }
        }

        /// <summary>
        /// Offers to save the current solution, then replaces it with the chosen file's content. If
        /// the file dialog is cancelled, the current solution stays.
        /// </summary>
        private void OpenBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_solus.Count > 0)
            {
                if (ModernDialog.ShowMessage("是否保存解决方案？", "消息              ", MessageBoxButton.YesNo, Owner) == MessageBoxResult.Yes)
                {
                    SaveSolu();
                }
            }
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Title = "请选择解决方案";
            openFileDialog.Filter = "*.solu|*.solu";
            if (openFileDialog.ShowDialog().Value)
            {
                _savePath = null;
                _solus.Clear();
                // The opened file becomes the Save target, while Save As was reset above so it
                // asks for a folder again.
                _coverPath = openFileDialog.FileName;
                var solu = NodeClass.OpenSolu(openFileDialog.FileName);
                _solus.Add(solu);

            }
        }

        /// <summary>
        /// Fills the name dialog with the current solution's name when one exists. If that dialog
        /// is cancelled, the current solution stays, even after the save prompt.
        /// </summary>
        private void NewBtn_Click(object sender, RoutedEventArgs e)
        {
            string name = null;
            if (_solus.Count > 0)
            {
                if (ModernDialog.ShowMessage("是否保存解决方案？", "消息              ", MessageBoxButton.YesNo, Owner) == MessageBoxResult.Yes)
                {
                    SaveSolu();
                }
                name = _solus[0].Name;
            }
            var win = new InputWindow("请输入解决方案名称", name);
            win.Owner = Owner;
            if (win.ShowDialog().Value)
            {
                // Both save paths are cleared, so the new solution's first Save asks for a folder.
                _savePath = null;
                _coverPath = null;
                _solus.Clear();
                // The new root has no parent and starts with no groups.
                var solu = new NodeClass(null)
                {
                    Name = win._value
                };
                _solus.Add(solu);
            }
        }
        /// <summary>
        /// Calls LoginHelper.LoginValid first, then writes the root to _coverPath, asking for a
        /// folder when no path is known. If the folder dialog is cancelled, nothing is written and
        /// _coverPath stays empty, so the next Save asks again.
        /// </summary>
        private void SaveSolu()
        {
            LoginHelper.LoginValid(Owner);
            var soluNode = _solus[0];
            if (string.IsNullOrEmpty(_coverPath))
            {
                var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
                folderBrowserDialog.Description = "请选择保存目录";
                if (folderBrowserDialog.ShowDialog() == WF.DialogResult.OK)
                {
                    // The path joins the folder and the root's current name, so folder Maps and
                    // root City give Maps\City.solu. Renaming the root later keeps writing to this
                    // path until New or Open clears it.
                    _coverPath = string.Format("{0}\\{1}.solu", folderBrowserDialog.SelectedPath, soluNode.Name);
                    if (soluNode.SaveSolu(_coverPath))
                    {
                        ModernDialog.ShowMessage(string.Format("保存成功！"), "消息              ", MessageBoxButton.OK, Owner);
                    }
                    else
                    {
                        ModernDialog.ShowMessage(string.Format("保存失败！"), "消息              ", MessageBoxButton.OK, Owner);
                    }
                }
            }
            else
            {
                // Success or failure is reported from the bool that NodeClass.SaveSolu returns.
                if (soluNode.SaveSolu(_coverPath))
                {
                    ModernDialog.ShowMessage(string.Format("保存成功！"), "消息              ", MessageBoxButton.OK, Owner);
                }
                else
                {
                    ModernDialog.ShowMessage(string.Format("保存失败！"), "消息              ", MessageBoxButton.OK, Owner);
                }
            }
        }
        /// <summary>
        /// Same flow as SaveSolu but with its own _savePath, so Save and Save As can target
        /// different files. After the first Save As, later ones write to that file without the
        /// folder dialog until New or Open resets it.
        /// </summary>
        private void SaveAsSolu()
        {
            LoginHelper.LoginValid(Owner);
            var soluNode = _solus[0];
            if (_savePath == null)
            {
                var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
                folderBrowserDialog.Description = "请选择保存目录";
                if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    _savePath = string.Format("{0}\\{1}.solu", folderBrowserDialog.SelectedPath, soluNode.Name);
                    if (soluNode.SaveSolu(_savePath))
                    {
                        ModernDialog.ShowMessage(string.Format("保存成功！"), "消息              ", MessageBoxButton.OK, Owner);
                    }
                    else
                    {
                        ModernDialog.ShowMessage(string.Format("保存失败！"), "消息              ", MessageBoxButton.OK, Owner);
                    }
                }
            }
            else
            {
                if (soluNode.SaveSolu(_savePath))
                {
                    ModernDialog.ShowMessage(string.Format("保存成功！"), "消息              ", MessageBoxButton.OK, Owner);
                }
                else
                {
                    ModernDialog.ShowMessage(string.Format("保存失败！"), "消息              ", MessageBoxButton.OK, Owner);
                }
            }
        }
    }
}
