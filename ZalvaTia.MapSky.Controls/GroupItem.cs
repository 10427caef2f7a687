/*
 * Defines a tree node that holds child layer items. Because it derives from LayerItem, groups can
 * nest. The constructor uses the group name as both Name and Text, and replacing Children raises a
 * change notification.
 */
using System.Collections.ObjectModel;

namespace ZalvaTia.MapSky.Controls
{
    /// <summary>
    /// 分组项，将Children添加到TreeView中作为子节点
    /// </summary>
    public class GroupItem : LayerItem
    {
        private ObservableCollection<LayerItem> _children;

        /// <summary>
        /// 子节点项
        /// </summary>
        public ObservableCollection<LayerItem> Children
        {
            get { return _children; }
            set
            {
                _children = value;
                OnPropertyChanged("Children");
            }
        }

        /// <summary>
        /// 构造器
        /// </summary>
        /// <param name="groupName"></param>
        public GroupItem(string groupName)
        {
            _children = new ObservableCollection<LayerItem>();
            Name = groupName;
            Text = groupName;
        }
    }
}
