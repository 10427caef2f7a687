using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ZalvaTia.DataProcess.Configs
{
    /// <summary>
    /// 字段配置：one attribute column, its caption, its analysis name and its domain of values.
    /// </summary>
    [Serializable]
    public class FieldConfig
    {
        public string Name { get; set; }

        public string Caption { get; set; }

        public Type FieldType { get; set; }

        /// <summary>
        /// Set when the field is indexed for analysis.
        /// </summary>
        public string AnalysisName { get; set; }

        public List<FieldDomain> FieldDomains { get; set; } = new List<FieldDomain>();
    }

    [Serializable]
    public class FieldConfigCollection : ObservableCollection<FieldConfig>
    {
        /// <summary>
        /// True when some field has an analysis name.
        /// </summary>
        public bool IsAnalysable => this.Any(f => !string.IsNullOrEmpty(f.AnalysisName));
    }

    /// <summary>
    /// 字段值域：a value of a field, with the values nested under it.
    /// </summary>
    [Serializable]
    public class FieldDomain
    {
        public string Name { get; set; }

        public List<FieldDomain> Children { get; set; } = new List<FieldDomain>();

        /// <summary>
        /// The domain's name, with its children as a dictionary of the same form.
        /// </summary>
        public static KeyValuePair<string, object> FieldCategoryToKeyValuePair(FieldDomain fieldDomain)
        {
            Dictionary<string, object> children = fieldDomain.Children.Select(FieldCategoryToKeyValuePair).ToDictionary(c => c.Key, c => c.Value);
            return new KeyValuePair<string, object>(fieldDomain.Name, children);
        }
    }
}
