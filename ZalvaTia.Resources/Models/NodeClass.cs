/*
 * Holds a solution tree of named nodes and reads it from, or writes it to, a .solu JSON file. Each
 * node has an observable child list and a link back to its parent. OpenSolu parses the file and
 * rebuilds the nodes recursively through FromJson, which sets each child's Parent. SaveSolu
 * serializes from the node it is called on downward; ScriptIgnore keeps Parent, which would loop
 * back up the tree, and the two view flags out of the file. Name, IsExpanded and IsSelected raise
 * PropertyChanged so that bound views update.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Web.Script.Serialization;

namespace ZalvaTia.Resources.Models
{
    /// <summary>
    /// 解决方案树的节点：the solution (depth 0), its layer groups (1) and their layers (2).
    /// A .solu file holds the tree as JSON: {"Name":..,"Children":[..]}.
    /// </summary>
    public class NodeClass : INotifyPropertyChanged
    {
        /// <summary>
        /// The values 0, 1 and 2 are the depths GetNodeType counts and casts, so their order must
        /// not change.
        /// </summary>
        public enum NodeType { project, group, layer }

        private string _name;
        private bool _isExpanded;
        private bool _isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        public NodeClass(NodeClass parent)
        {
            Parent = parent;
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; OnPropertyChanged(nameof(Name)); }
        }

        /// <summary>
        /// Get-only, but JavaScriptSerializer still writes it, and FromJson fills it on load.
        /// </summary>
        public ObservableCollection<NodeClass> Children { get; } = new ObservableCollection<NodeClass>();

        [ScriptIgnore]
        public NodeClass Parent { get; set; }

        [ScriptIgnore]
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set { _isExpanded = value; OnPropertyChanged(nameof(IsExpanded)); }
        }

        [ScriptIgnore]
        public bool IsSelected
        {
            get { return _isSelected; }
            set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }

        /// <summary>The type follows the depth: the root is the project, its children groups, theirs layers.</summary>
        public NodeType GetNodeType()
        {
            int depth = 0;
            // Counts ancestors, stopping at 2. For root → group → layer, the layer's loop visits
            // the group (1) and the root (2), giving layer; a deeper node also reads as layer.
            for (NodeClass node = Parent; node != null && depth < 2; node = node.Parent)
            {
                depth++;
            }
            return (NodeType)depth;
        }

        public static NodeClass OpenSolu(string path)
        {
            // The root is built with no parent, so it reads as project. A file that cannot be
            // read, or JSON without a Name or Children key, throws.
            return FromJson((Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path)), null);
        }

        public bool SaveSolu(string path)
        {
            try
            {
                // Serializes this node and everything below it, so calling this on a group saves
                // only that subtree.
                File.WriteAllText(path, new JavaScriptSerializer().Serialize(this));
                return true;
            }
            catch (Exception)
            {
                // Any write or serialization error is swallowed and reported only as false.
                return false;
            }
        }

        private static NodeClass FromJson(Dictionary<string, object> json, NodeClass parent)
        {
            NodeClass node = new NodeClass(parent) { Name = (string)json["Name"] };
            // Each child is rebuilt with this node as its parent before it is added, so Parent
            // links are complete as soon as the tree is returned.
            foreach (Dictionary<string, object> child in (object[])json["Children"])
            {
                node.Children.Add(FromJson(child, node));
            }
            return node;
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>The solution tree's root list (one solution at a time).</summary>
    public class NodeCollectionClass : ObservableCollection<NodeClass>
    {
    }
}
