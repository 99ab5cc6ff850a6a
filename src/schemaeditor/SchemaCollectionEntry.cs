/*
 * Holds one field of a schema collection (name, type, key and options) plus tree state. Every
 * property raises a change notice so bound views update. JSON reads and writes only the key, type
 * and options under capitalised names; the name is left to the parent, which uses it as the
 * property name in SchemaCollection.JSONChildren.
 */
using SELLEVEX;

using Newtonsoft.Json.Linq;

using System.Collections.Generic;

namespace schemaeditor {
  public class SchemaCollectionEntry : NotifyPropertyChangedBase {
    /// <summary>
    /// Set by SchemaCollection when it creates the entry; a plain field, so changing it raises no
    /// notice.
    /// </summary>
    public SchemaCollection Parent;

    /// <summary>
    /// Nullable, so null is a third check state besides true and false.
    /// </summary>
    public bool? Check {
      get {
        return fCheck;
      }

      set {
        fCheck = value;
        NotifyPropertyChanged("Check");
      }
    }

    public string Name {
      get {
        return fName;
      }

      set {
        fName = value;
        NotifyPropertyChanged("Name");
      }
    }

    public string Type {
      get {
        return fType;
      }

      set {
        fType = value;
        NotifyPropertyChanged("Type");
      }
    }

    public uint Key {
      get {
        return fKey;
      }

      set {
        fKey = value;
        NotifyPropertyChanged("Key");
      }
    }

    public string Options {
      get {
        return fOptions;
      }

      set {
        fOptions = value;
        NotifyPropertyChanged("Options");
      }
    }

    public bool IsSelected {
      get {
        return fIsSelected;
      }

      set {
        fIsSelected = value;
        NotifyPropertyChanged("IsSelected");
      }
    }

    public bool IsExpanded {
      get {
        return fIsExpanded;
      }

      set {
        fIsExpanded = value;
        NotifyPropertyChanged("IsExpanded");
      }
    }

    /// <summary>
    /// An entry has no children; the tree's entry template binds them.
    /// </summary>
    public List<SchemaCollectionEntry> Children { get; } = new List<SchemaCollectionEntry>();

    /// <summary>
    /// The sum the tree shows beside the entry.
    /// </summary>
    public double TotalSum {
      get {
        return fTotalSum;
      }

      set {
        fTotalSum = value;
        NotifyPropertyChanged("TotalSum");
      }
    }

    public JObject JSON {
      get {
        return new JObject() {
          { "Key", Key }, { "Type", Type }, { "Options", Options }
        };
      }

      // Key must be present and numeric or the cast throws, while a missing Type or Options
      // becomes null. Each of the three assignments raises its own change notice.
      set {
        Key = (uint)value["Key"];
        Type = (string)value["Type"];
        Options = (string)value["Options"];
      }
    }

    private bool? fCheck;
    private string fName;
    private string fType;
    private uint fKey;
    private string fOptions;
    private bool fIsSelected;
    private bool fIsExpanded;
    private double fTotalSum;
  }
}
