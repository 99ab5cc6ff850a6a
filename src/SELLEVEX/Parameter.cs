/*
 * Holds one named, typed setting with a unit, an optional list of choices and an edit flag, and
 * raises change notifications so WPF controls can bind to it. Writes through Value and TextValue
 * are coerced by Convert to the kind chosen by Type, so Type should be set before Value. TextValue
 * and CheckedValue show the same stored value as a string or a bool, and the two Visibility
 * properties pick which editor appears. It is stored as JSON with Newtonsoft, omitting nulls and
 * default values.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Windows;
using Newtonsoft.Json;

namespace SELLEVEX
{
    public class Parameter : NotifyPropertyChangedBase
    {//Parameter to keep in the layer (data for SQLite database)
        private string fName;
        private object fValue;
        private string fUnit;
        private int ftype;
        public const int typeString = 0;
        public const int typeInteger = 1;
        public const int typeFloat = 2;
        public const int typeBool = 3;

        public ObservableCollection<string> Selection { get; private set; } = [];
        private bool fFreeEdit = true;

        public Parameter() { }
        /// <summary>
        /// Copies each string into Selection in order; aSelection must not be null, or the foreach
        /// throws.
        /// </summary>
        public Parameter(string[] aSelection)
        {
            foreach (var item in aSelection)
            {//fill out
                Selection.Add(item);
            }
        }

        public string Name
        {
            get
            {
                return fName;
            }
            set
            {
                fName = value;
                NotifyPropertyChanged("Name");
            }
        }

        public object Value
        {
            get
            {
                return fValue;
            }
            set
            {
                // Conversion uses the current Type: assigning "12" with Type 1 stores the int 12,
                // while the same string under Type 0 stays "12". The three notifications refresh
                // every binding that reads fValue.
                fValue = Convert(Type, value);
                NotifyPropertyChanged("Value");
                NotifyPropertyChanged("TextValue");
                NotifyPropertyChanged("CheckedValue");
            }
        }

        [OnDeserialized]
        private void OnDeserializedMethod(StreamingContext context)
        {//Value may be read before Type, so convert it again by the loaded Type
            // Newtonsoft reads JSON whole numbers as long and fractions as double, which is why
            // Convert also accepts long.
            fValue = Convert(Type, fValue);
        }

        [JsonIgnore]
        public string TextValue
        {
            get
            {
                return (string)Convert(typeString, fValue);
            }
            set
            {
                Value = value;
            }
        }

        [JsonIgnore]
        public bool CheckedValue
        {
            get
            {
                var aResult = (bool?)Convert(typeBool, fValue);
                return aResult ?? false;
            }
            set
            {
                // Stores the bool as it is, bypassing Convert, so under a non-bool Type the value
                // becomes a bool and TextValue then shows "√" or "-".
                fValue = value;
                NotifyPropertyChanged("Value");
                NotifyPropertyChanged("TextValue");
                NotifyPropertyChanged("CheckedValue");
            }
        }

        static private object Convert(int aType, object aValue)
        {
            switch (aType)
            {
                case typeBool:
                    {
                        // Any string other than "-", "0" or "false" in any case counts as true,
                        // including the empty string; other non-null objects are true and null is
                        // false.
                        if (aValue is string str) return
                            str != "-" &&
                            str != "0" &&
                            !str.Equals("false", StringComparison.OrdinalIgnoreCase);
                        else if (aValue is int o_int) return o_int != 0;
                        else if (aValue is double o_double) return o_double != 0;
                        else if (aValue is bool o_bool) return o_bool;
                        else return (aValue != null);
                    }
                case typeFloat:
                    {
                        if (aValue is string str)
                        {
                            double res;
                            // TryParse uses the current culture, so decimal separators depend on
                            // the locale; a failed parse gives NaN instead of throwing.
                            if (double.TryParse(str, out res)) return res;
                            else return double.NaN;
                        }
                        else if (aValue is int o_int) return (double)o_int;
                        else if (aValue is long o_long) return (double)o_long;
                        else if (aValue is double o_double) return o_double;
                        else if (aValue is bool o_bool) return o_bool ? 1.0 : 0.0;
                        else return double.NaN;
                    }
                case typeInteger:
                    {
                        if (aValue is string str)
                        {
                            int res;
                            // A failed parse gives 0, and a double below is truncated toward zero,
                            // so 2.7 becomes 2 and -2.7 becomes -2.
                            if (int.TryParse(str, out res)) return res;
                            else return 0;
                        }
                        else if (aValue is int o_int) return o_int;
                        else if (aValue is long o_long) return o_long;
                        else if (aValue is double o_double) return (int)o_double;
                        else if (aValue is bool o_bool) return o_bool ? 1.0 : 0.0;
                        else return 0;
                    }
                default:
                    {
                        // Text form: a bool becomes "√" or "-", which the bool branch above reads
                        // back as true and false; other objects use ToString, and null gives "",
                        // so the TextValue cast to string always holds.
                        if (aValue is string str) return str;
                        else if (aValue is bool o_bool) return o_bool ? "√" : "-";
                        else return aValue?.ToString() ?? "";
                    }
            }
        }

        /// <summary>
        /// With DefaultValueHandling.Ignore, a Type of 0 and a FreeEdit of true are left out of the
        /// JSON; when they are missing on load, the fields keep initial values that match these
        /// defaults.
        /// </summary>
        [DefaultValue(0)]
        public int Type
        {
            get
            {
                return ftype;
            }
            set
            {
                // Changing Type does not reconvert the stored value; it only notifies the
                // visibility properties that depend on it.
                ftype = value;
                NotifyPropertyChanged("Type");
                NotifyPropertyChanged("TextValueVisibility");
                NotifyPropertyChanged("CheckedValueVisibility");
            }
        }

        [JsonIgnore]
        public Visibility TextValueVisibility
        {
            get
            {
                if (Type == typeBool) return Visibility.Collapsed;
                else return Visibility.Visible;
            }
        }

        [JsonIgnore]
        public Visibility CheckedValueVisibility
        {
            get
            {
                if (Type == typeBool) return Visibility.Visible;
                else return Visibility.Collapsed;
            }
        }

        [DefaultValue(true)]
        public bool FreeEdit
        {
            get
            {
                return fFreeEdit;
            }
            set
            {
                fFreeEdit = value;
                NotifyPropertyChanged("FreeEdit");
            }
        }

        public string Unit
        {
            get
            {
                return fUnit;
            }
            set
            {
                fUnit = value;
                NotifyPropertyChanged("Unit");
            }
        }

        /// <summary>
        /// Newtonsoft calls ShouldSerialize plus the property name to decide whether to write
        /// Selection, so an empty list is omitted.
        /// </summary>
        public bool ShouldSerializeSelection()
        {
            return (Selection.Count > 0);
        }

        public Parameter CopyTo(Parameter aParameter)
        {
            aParameter.Name = Name;
            aParameter.Unit = Unit;
            // Type is copied before Value, so the target converts the value by the source type
            // rather than by its own earlier one.
            aParameter.Type = Type;
            aParameter.FreeEdit = FreeEdit;
            aParameter.Selection.Clear();
            aParameter.Value = Value;
            foreach (var item in Selection)
            {
                aParameter.Selection.Add(item);
            }
            return aParameter;
        }

        public void SetDefaultValue()
        {
            // Writes the field directly, so no change notification is raised; the string case
            // covers typeString and any unknown Type.
            fValue = Type switch
            {
                typeInteger => 0,
                typeFloat => 0.0,
                typeBool => false,
                _ => "",
            };
        }

        /// <summary>
        /// Used for JsonConvert calls; Serializer below builds a JsonSerializer with the same three
        /// options, so both must be changed together to keep saving and loading consistent.
        /// </summary>
        public static JsonSerializerSettings SerializationSettings()
        {//Serialization settings
            var aResult = new JsonSerializerSettings();
            aResult.MissingMemberHandling = MissingMemberHandling.Ignore;
            aResult.NullValueHandling = NullValueHandling.Ignore;
            aResult.DefaultValueHandling = DefaultValueHandling.Ignore;
            return aResult;
        }

        public static JsonSerializer Serializer()
        {//Create serializer
            var aResult = new JsonSerializer();
            aResult.MissingMemberHandling = MissingMemberHandling.Ignore;
            aResult.NullValueHandling = NullValueHandling.Ignore;
            aResult.DefaultValueHandling = DefaultValueHandling.Ignore;
            return aResult;
        }

        public const string ParametersFieldName = "parameters";
    }
}
