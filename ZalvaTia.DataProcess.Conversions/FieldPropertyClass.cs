/*
 * Turns a feature set's data columns and its field configuration into per-field descriptors, and
 * serializes them to a JSON array. GetFieldsProperty pairs each configured column with its
 * FieldConfig, copying the caption, analysis name, domain entries, width and a simplified type
 * name into a FieldPropertyClass. GetFieldsString calls it, puts descriptors for any of six
 * standard "dt" fields the table lacks ahead of the configured ones, and serializes the list with
 * one shared JavaScriptSerializer. Every property setter stores its value and then calls
 * OnPropertyChanged with that property's name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using DotSpatial.Controls;
using DotSpatial.Data;
using ZalvaTia.DataProcess.Configs;

namespace ZalvaTia.DataProcess.Conversions
{
    /// <summary>
    /// Describes one attribute field. The static methods fill these objects, and GetFieldsString
    /// reads them back into dictionaries with lowercase keys for JSON.
    /// </summary>
    [Serializable]
    public class FieldPropertyClass : BaseCopy
    {
        /// <summary>
        /// Starts true, and GetFieldsString emits a configured field only while this is true.
        /// </summary>
        private bool _visible = true;
        private int _id;
        private string _name;
        private string _type;
        private double _width;
        private List<string> _values;
        /// <summary>
        /// Starts as an empty dictionary, so GetFieldsProperty can add domain entries without
        /// creating one first.
        /// </summary>
        private Dictionary<string, object> _domain = new Dictionary<string, object>();
        private string _caption;
        private string _plugLayer;
        private string _plugField;
        private string _plugWhere;
        private string _analysis;

        /// <summary>
        /// Get-only static property, so the static constructor is the only place it is assigned.
        /// </summary>
        private static JavaScriptSerializer JavaScriptSerializer
        {
            get;
        }

        public int Id
        {
            get => this._id;
            // Every setter here follows the same order: store the field first, then notify, so a
            // handler that reads the property already sees the new value.
            set
            {
                this._id = value;
                this.OnPropertyChanged(nameof(Id));
            }
        }

        public bool Visible
        {
            get => this._visible;
            set
            {
                this._visible = value;
                this.OnPropertyChanged(nameof(Visible));
            }
        }

        public string Name
        {
            get => this._name;
            set
            {
                this._name = value;
                this.OnPropertyChanged(nameof(Name));
            }
        }

        public string Type
        {
            get => this._type;
            set
            {
                this._type = value;
                this.OnPropertyChanged(nameof(Type));
            }
        }

        public double Width
        {
            get => this._width;
            set
            {
                this._width = value;
                this.OnPropertyChanged(nameof(Width));
            }
        }

        public List<string> Values
        {
            get => this._values;
            set
            {
                this._values = value;
                this.OnPropertyChanged(nameof(Values));
            }
        }

        public Dictionary<string, object> Domain
        {
            get => this._domain;
            set
            {
                this._domain = value;
                this.OnPropertyChanged(nameof(Domain));
            }
        }

        public string Caption
        {
            get => this._caption;
            set
            {
                this._caption = value;
                this.OnPropertyChanged(nameof(Caption));
            }
        }

        public string PlugLayer
        {
            get => this._plugLayer;
            set
            {
                this._plugLayer = value;
                this.OnPropertyChanged(nameof(PlugLayer));
            }
        }

        public string PlugField
        {
            get => this._plugField;
            set
            {
                this._plugField = value;
                this.OnPropertyChanged(nameof(PlugField));
            }
        }

        public string Plugwhere
        {
            get => this._plugWhere;
            set
            {
                this._plugWhere = value;
                this.OnPropertyChanged(nameof(Plugwhere));
            }
        }

        public string Analysis
        {
            get => this._analysis;
            set
            {
                this._analysis = value;
                this.OnPropertyChanged(nameof(Analysis));
            }
        }

        /// <summary>
        /// Runs once before the class is first used. It sets MaxJsonLength to int.MaxValue so that
        /// large field lists with big domains are not rejected by the serializer's default length
        /// limit.
        /// </summary>
        static FieldPropertyClass()
        {
            if (FieldPropertyClass.JavaScriptSerializer == null)
                FieldPropertyClass.JavaScriptSerializer = new JavaScriptSerializer()
                {
                    MaxJsonLength = int.MaxValue
                };
        }

        /// <summary>
        /// Returns one FieldPropertyClass per column that has a FieldConfig with the same name, in
        /// column order. Columns without a config are skipped. Dictionary.Add throws if two domains
        /// of one field give the same key.
        /// </summary>
        public static List<FieldPropertyClass> GetFieldsProperty(
          IFeatureSet featureSet,
          IFeatureConfig config)
        {
            List<FieldPropertyClass> fieldPropertyClassList = new List<FieldPropertyClass>();
            // Matches "dtPic" followed by at least one digit anywhere in a name. "dtPic1" and
            // "DTPIC23" are therefore dropped, while plain "dtPic" is kept.
            Regex picsRegex = new Regex("dtPic\\d+", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline | RegexOptions.CultureInvariant);
            // ToArray takes a snapshot of the filtered columns before the loop starts.
            foreach (DataColumn column in featureSet.GetColumns().Where(f => !picsRegex.IsMatch(f.ColumnName)).ToArray())
            {
                string columnName = column.ColumnName;
                // The sp_id column is never described, whatever its letter case.
                if (!(columnName.ToLower() == "sp_id"))
                {
                    // Unlike the sp_id check, this name comparison is case-sensitive.
                    FieldConfig fieldConfig = config.FieldConfigs.FirstOrDefault(x => x.Name == column.ColumnName);
                    if (fieldConfig != null)
                    {
                        // Values starts as an empty list, so a field with nested domains or no
                        // domains still serializes "values" as an empty array and not as null.
                        FieldPropertyClass fieldPropertyClass = new FieldPropertyClass()
                        {
                            Analysis = fieldConfig.AnalysisName,
                            Values = new List<string>()
                        };
                        // Stays true only while no domain has children. If any domain has
                        // children, the flat Values list is not filled.
                        bool domainsAreFlat = true;
                        foreach (FieldDomain fieldDomain in fieldConfig.FieldDomains)
                        {
                            if (fieldDomain != null)
                            {
                                if (fieldDomain.Children.Count > 0)
                                    domainsAreFlat = false;
                                // Each non-null domain becomes one key/value entry in Domain. A
                                // nested domain keeps its structure here even when Values stays
                                // empty.
                                KeyValuePair<string, object> domainEntry = FieldDomain.FieldCategoryToKeyValuePair(fieldDomain);
                                fieldPropertyClass.Domain.Add(domainEntry.Key, domainEntry.Value);
                            }
                        }
                        // Example: domains "A" and "B" with no children give Values ["A","B"]. If
                        // "B" had one child, Values would stay [] and only Domain would describe
                        // both.
                        if (fieldConfig.FieldDomains.Count > 0 & domainsAreFlat)
                            fieldPropertyClass.Values = fieldConfig.FieldDomains.Select(f => f.Name).ToList();
                        fieldPropertyClass.Caption = fieldConfig.Caption;
                        fieldPropertyClass.Name = columnName;
                        // DataColumn.MaxLength is -1 unless a length limit was set, so numeric
                        // columns usually get a width of -1.
                        fieldPropertyClass.Width = column.MaxLength;
                        fieldPropertyClass.PlugField = "";
                        fieldPropertyClass.PlugLayer = "";
                        fieldPropertyClass.Plugwhere = "";
                        // The type is chosen from the CLR type name of the column, not from the
                        // configuration.
                        switch (column.DataType.Name)
                        {
                            case "Int16":
                            case "Int32":
                            case "Integer":
                                fieldPropertyClass.Type = "integer";
                                break;
                            case "Double":
                            case "Single":
                                fieldPropertyClass.Type = "double";
                                break;
                            // Any other type falls back to "string". For example, an Int64 or
                            // Decimal column is reported as "string".
                            default:
                                fieldPropertyClass.Type = "string";
                                break;
                        }
                        fieldPropertyClassList.Add(fieldPropertyClass);
                    }
                }
            }
            return fieldPropertyClassList;
        }

        /// <summary>
        /// Builds a JSON array of objects with the keys name, editable, type, width, values,
        /// domain, caption, pluglayer, plugfield, plugwhere and analysis. Editable is written as 1
        /// or 0 rather than a boolean.
        /// </summary>
        public static string GetFieldsString(
          IFeatureSet featureSet,
          bool Editable,
          IFeatureConfig config)
        {
            List<Dictionary<string, object>> fieldDescriptors = new List<Dictionary<string, object>>();
            List<FieldPropertyClass> fieldsProperty = FieldPropertyClass.GetFieldsProperty(featureSet, config);
            // Standard fields that get a default descriptor when they exist neither among the
            // configured fields nor as table columns.
            List<string> defaultFields = new List<string>()
            {
                "dtTime",
                "dtPic",
                "dtDoc",
                "dtMark",
                "dtVersion",
                "dtAuthor"
            };
            // Iterates backwards so that RemoveAt does not shift entries that are still to be
            // checked.
            for (int index = defaultFields.Count - 1; index >= 0; --index)
            {
                if (fieldsProperty.Any(x => x.Name == defaultFields[index]))
                    defaultFields.RemoveAt(index);
            }
            foreach (string defaultField in defaultFields)
            {
                // A default field is emitted only when the table has no column of that name. For
                // example, a "dtMark" column without a FieldConfig is left out of the output
                // entirely, because it is neither configured nor missing.
                if (featureSet.DataTable.Columns[defaultField] == null)
                {
                    // Defaults appear before configured fields in the array. Of these, only dtMark
                    // is editable, and each is a string of width 255 whose caption is its own
                    // name.
                    Dictionary<string, object> fieldDescriptor = new Dictionary<string, object>()
                    {
                        {
                            "name",
                            defaultField
                        },
                        {
                            "editable",
                            defaultField.Equals("dtMark") ? 1 : 0
                        },
                        {
                            "type",
                            "string"
                        },
                        {
                            "width",
                            255
                        },
                        {
                            "values",
                            new List<string>()
                        },
                        {
                            "domain",
                            new Dictionary<string, object>()
                        },
                        {
                            "caption",
                            defaultField
                        },
                        {
                            "pluglayer",
                            ""
                        },
                        {
                            "plugfield",
                            ""
                        },
                        {
                            "plugwhere",
                            ""
                        },
                        {
                            "analysis",
                            ""
                        }
                    };
                    fieldDescriptors.Add(fieldDescriptor);
                }
            }
            // Configured fields follow the defaults, in the order GetFieldsProperty returned them.
            foreach (FieldPropertyClass fieldPropertyClass in fieldsProperty)
            {
                if (fieldPropertyClass.Visible)
                {
                    // Unlike the defaults, every configured field takes its editable flag from the
                    // Editable argument.
                    Dictionary<string, object> fieldDescriptor = new Dictionary<string, object>()
                    {
                        {
                            "name",
                            fieldPropertyClass.Name
                        },
                        {
                            "editable",
                            Editable ? 1 : 0
                        },
                        {
                            "type",
                            fieldPropertyClass.Type
                        },
                        {
                            "width",
                            fieldPropertyClass.Width
                        },
                        {
                            "values",
                            fieldPropertyClass.Values
                        },
                        {
                            "domain",
                            fieldPropertyClass.Domain
                        },
                        {
                            "caption",
                            fieldPropertyClass.Caption
                        },
                        {
                            "pluglayer",
                            fieldPropertyClass.PlugLayer
                        },
                        {
                            "plugfield",
                            fieldPropertyClass.PlugField
                        },
                        {
                            "plugwhere",
                            fieldPropertyClass.Plugwhere
                        },
                        {
                            "analysis",
                            fieldPropertyClass.Analysis
                        }
                    };
                    fieldDescriptors.Add(fieldDescriptor);
                }
            }
            // The serializer turns the list of dictionaries into a JSON array of objects, with
            // nested lists and dictionaries becoming arrays and objects.
            return FieldPropertyClass.JavaScriptSerializer.Serialize(fieldDescriptors);
        }
    }
}
