/*
 * Keeps one named schema collection of fields for a WPF tree, with Children ordered by name. Load
 * reads the schema once over the connection, fills Children and then calls Link, which subscribes
 * to the collection's schema event. HandleSchemaEvent parses each incoming buffer of tagged values
 * and queues field upserts and removals on the dispatcher given at construction, so changes that
 * arrive by event are applied on that dispatcher's thread. JSONChildren and JSON2 render the
 * current children as two JSON shapes, both ordered by name.
 */
using SELLEVEX;

using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Threading;

namespace schemaeditor {
  public class SchemaCollection : NotifyPropertyChangedBase {
    /// <summary>
    /// The dispatcher should be the one that owns the views bound to Children, since event-driven
    /// edits are posted to it.
    /// </summary>
    public SchemaCollection(Dispatcher aDispatcher) {
      Children = new ObservableCollection<SchemaCollectionEntry>();
      fDispatcher = aDispatcher;
    }

    /// <summary>
    /// Detaches HandleSchemaEvent from the event entry, but only if Link had attached it.
    /// </summary>
    ~SchemaCollection() {
      if (fSchemaEventEntry != null) {
        fSchemaEventEntry.OnEvent -= new Action<TEventEntry, TByteBuffer>(HandleSchemaEvent);
        fSchemaEventEntry = null;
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
    /// The collection object is never replaced; Load clears and refills it, so existing bindings
    /// stay attached.
    /// </summary>
    public ObservableCollection<SchemaCollectionEntry> Children { get; private set; }
    /// <summary>
    /// Load does its work only while this is false; setting it back to false lets the next Load
    /// read the schema again.
    /// </summary>
    public bool Loaded { get; set; }

    /// <summary>
    /// One property per child, keyed by name, with the child's JSON as its value. JObject.Add
    /// throws if two children have exactly the same name.
    /// </summary>
    public JObject JSONChildren {
      get {
        JObject lObj = new JObject();
        foreach (SchemaCollectionEntry lChild in Children.OrderBy(c => c.Name)) {
          lObj.Add(lChild.Name, lChild.JSON);
        }
        return lObj;
      }
    }

    /// <summary>
    /// Example result: {"name": Name, "fields": [{"name": "a", "key": 3, "type": "...", "options":
    /// "..."}, ...]}, with fields ordered by name.
    /// </summary>
    public JObject JSON2 {
      get {
        JArray lList = new JArray();
        foreach (SchemaCollectionEntry lChild in Children.OrderBy(c => c.Name)) {
          JObject lField = new JObject() {
            { "name", lChild.Name },
            { "key", lChild.Key }, 
            { "type", lChild.Type },
            { "options", lChild.Options}
          };
          lList.Add(lField);
        }
        return new JObject() { 
          { "name", Name },
          { "fields", lList }
        };
      }
    }

    /// <summary>
    /// Returns true only on a call made while Loaded is false. A failed SchemaRead leaves Children
    /// untouched, yet the collection is still linked and marked loaded.
    /// </summary>
    public bool Load(TConnection aConnection) {
      if (!Loaded) {
        Dictionary<string, TWDSchemaEntry> lSchemaObject = new Dictionary<string, TWDSchemaEntry>();
        if (IMB5ProtocolWorld.SchemaRead(aConnection, Name, lSchemaObject)) {
          // ToList takes a snapshot of the read entries; OrderBy then runs lazily in the loop
          // below, after Children is cleared.
          IOrderedEnumerable<TWDSchemaEntry> lList = lSchemaObject.Values.ToList().OrderBy(x => x.name);

          Children.Clear();
          foreach (TWDSchemaEntry lEntry in lList) {
            SchemaCollectionEntry lChild = new SchemaCollectionEntry() { Name = lEntry.name, Type = lEntry.type, Key = lEntry.key, Options = lEntry.options, Parent = this };
            Children.Add(lChild);
          }
        }
        // Links even when the read failed, so later schema events can still fill the children in.
        Link(aConnection);
        Loaded = true;
        return true;
      }
      return false;
    }

    /// <summary>
    /// The null check makes repeated calls harmless; only the first one subscribes and attaches the
    /// handler.
    /// </summary>
    public void Link(TConnection aConnection) {
      if (fSchemaEventEntry == null) {
        fSchemaEventEntry = aConnection.EventEntry(IMB5ProtocolWorld.EventNameCollection("schema", Name), create: true, register: true).Subscribe();
        fSchemaEventEntry.OnEvent += new Action<TEventEntry, TByteBuffer>(HandleSchemaEvent);
      }
    }

    public Dictionary<string, int> CachedFieldStates;

    /// <summary>
    /// The buffer is a run of uint32 tags, each followed by its value. The name, type and options
    /// tags only remember values; a key tag commits a field with them, and a destroy tag removes
    /// one. Any other tag is passed to BB_read_skip to step over its value.
    /// </summary>
    private void HandleSchemaEvent(TEventEntry aEventEntry, TByteBuffer aBuffer) {
      // These values carry over from one field to the next within a buffer. For example, [name
      // "speed"][type "double"][key 5][name "dir"][key 6] gives dir the type "double" too. A key
      // tag with no name before it uses "".
      string lName = "";
      string lType = "";
      string lOptions = "";

      while (aBuffer.Remaining > 0) {
        uint lMessageID = aBuffer.BB_read_uint32();
        switch (lMessageID) {
          case 98: { // name
              lName = aBuffer.BB_read_string();
              break;
            }

          case 130: {// type
              lType = aBuffer.BB_read_string();
              break;
            }

          case 138: {// options
              lOptions = aBuffer.BB_read_string();
              break;
            }

          case 120: { // key
              uint lKey = aBuffer.BB_read_uint32();
              // Copies are taken because the lambda runs later, after the loop may have
              // overwritten lName, lType and lOptions with the next field's values.
              string lFieldName = lName;
              string lFieldType = lType;
              string lFieldOptions = lOptions;

              fDispatcher.BeginInvoke(() => {
                bool lInserted = false;
                // Names are matched ignoring case, and there is no break, so every child that
                // matches gets the new key, type and options.
                foreach (SchemaCollectionEntry lChild in Children) {
                  if (lChild.Name.Equals(lFieldName, StringComparison.OrdinalIgnoreCase)) {
                    lChild.Key = lKey;
                    lChild.Type = lFieldType;
                    lChild.Options = lFieldOptions;
                    lInserted = true;
                  }
                }
                // A new field goes before the first child whose name sorts after it. For example,
                // "beta" goes in between "alpha" and "gamma" at index 1. If no such child exists,
                // the field is appended at the end.
                if (!lInserted) {
                  SchemaCollectionEntry lTemp = new SchemaCollectionEntry() { Name = lFieldName, Type = lFieldType, Key = lKey, Options = lFieldOptions, Parent = this };
                  for (int lIdx = 0; lIdx < Children.Count; lIdx++) {
                    if (lTemp.Name.CompareTo(Children[lIdx].Name) < 0) {
                      Children.Insert(lIdx, lTemp);
                      lInserted = true;
                      break;
                    }
                  }
                  if (!lInserted) {
                    Children.Add(lTemp);
                  }
                }
              });

              break;
            }

          // This also overwrites lName, so a later key tag in the same buffer would reuse the
          // destroyed name.
          case 90: { // destroy
              lName = aBuffer.BB_read_string();
              string lDestroyName = lName;
              fDispatcher.BeginInvoke(() => {
                // Removes only the first child whose name matches ignoring case; if none matches,
                // nothing changes.
                for (int lIdx = 0; lIdx < Children.Count; lIdx++) {
                  if (lDestroyName.Equals(Children[lIdx].Name, StringComparison.OrdinalIgnoreCase)) {
                    Children.RemoveAt(lIdx);
                    break;
                  }
                }
              });
              break;
            }

          default: {
              aBuffer.BB_read_skip(lMessageID);
              break;
            }
        }
      }
    }

    private string fName;
    private bool fIsSelected;
    private bool fIsExpanded;
    private TEventEntry fSchemaEventEntry;
    private readonly Dispatcher fDispatcher;
  }
}
