/*
 * Holds one schema collection for the tree view: its name, expansion and selection flags, and the
 * field entries read from the server. Load sends a schema inquire request, decodes the tagged
 * replies into SchemaCollectionEntry children and then marks the collection loaded. JSON2 and
 * JSONChildren turn those children into the two JSON shapes used for clipboard copy and for file
 * export and compare. Setters raise PropertyChanged so bound controls refresh.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Threading;

namespace schemaeditor
{
    public class SchemaCollection : INotifyPropertyChanged
    {
        private string fName;
        private bool fLoaded;
        private bool fExpanded;
        private bool fIsSelected;

        public SchemaCollection(Dispatcher aDispatcher)
        {
            Children = new List<SchemaCollectionEntry>();
            Dispatcher = aDispatcher;
        }


        public List<SchemaCollectionEntry> Children { get; private set; }
        /// <summary>
        /// Dispatcher given by the owner window; Load hands it on to every entry it creates.
        /// </summary>
        public Dispatcher Dispatcher { get; private set; }

        public string Name
        {
            get => fName;
            set
            {
                fName = value;
                NotifyPropertyChanged(nameof(Name));
            }
        }

        public bool Loaded
        {
            get => fLoaded;
            set
            {
                fLoaded = value;
                NotifyPropertyChanged(nameof(Loaded));
            }
        }

        public bool IsExpanded
        {
            get => fExpanded;
            set
            {
                fExpanded = value;
                NotifyPropertyChanged(nameof(IsExpanded));
            }
        }

        public bool IsSelected
        {
            get => fIsSelected;
            set
            {
                fIsSelected = value;
                NotifyPropertyChanged(nameof(IsSelected));
            }
        }

        // contains extra field states not visible/valid due to not in the imb5 protocol.. names and cached state (checkstate)
        public Dictionary<string, int> CachedFieldStates { get; set; }

        /// <summary>
        /// Builds {"name": ..., "fields": [...]} with one JSONObject per child in list order; with
        /// no children "fields" is an empty array. The clipboard export writes this shape and the
        /// clipboard import reads it back.
        /// </summary>
        public JObject JSON2
        {
            get
            {
                var fieldsJSON = new JArray();
                foreach (var child in Children)
                    fieldsJSON.Add(child.JSONObject);

                var schemaJSON = new JObject() 
                { 
                    { "name", fName },
                    { "fields", fieldsJSON }
                };

                return schemaJSON;
            }
        }
                
        /// <summary>
        /// Builds a map from child name to {Key, Type, Options}, the per-collection shape written
        /// by the export button and read by Compare. Because the indexer assigns, a child whose
        /// name repeats replaces the earlier one.
        /// </summary>
        public JObject JSONChildren
        {
            get
            {
                var childrenJSON = new JObject();
                foreach (var child in Children)
                    childrenJSON[child.Name] = new JObject
                    {
                        { "Key", child.Key },
                        { "Type", child.Type },
                        { "Options", child.Options }
                    };
                return childrenJSON;
            }
        }


        /// <summary>
        /// Rebuilds Children from the server, first dropping whatever was there, including the "not
        /// loaded yet.." entry. One request goes to the "schemas/&lt;Name&gt;" event entry and each
        /// reply buffer is decoded on its own.
        /// </summary>
        public void Load(SELLEVEX.TConnection aConnection)
        {
            Children.Clear();

            // The return code is discarded; only the response's Buffers are read, and Loaded is
            // set at the end either way.
            var response = aConnection.EventEntry("schemas/" + Name).Request(SELLEVEX.Schema.SchemaInquireMessage(), out _);
            foreach (var buffer in response.Buffers)
            {
                var bb = new SELLEVEX.TByteBuffer(buffer);
                var getName = false;
                var name = "";
                var key = 0U;
                var type = "";
                var options = "";
                // A buffer can hold several entries in a row: tag 1 (name) starts an entry, tags
                // 2, 3 and 4 fill in key, type and options of the entry being built, and unknown
                // tags are skipped so reading can go on.
                while (bb.Remaining > 0)
                {
                    var BRTAG = bb.BB_read_skip_tag();
                    switch (BRTAG)
                    {
                        // A name arriving while getName is set means the previous entry is
                        // complete, so it is added before the new name is read.
                        case 1U: // name
                            // start new (add previous..)
                            if (getName)
                            {
                                Children.Add(new SchemaCollectionEntry(Dispatcher, this)
                                {
                                    Name = name,
                                    Key = key,
                                    Type = type,
                                    Options = options
                                });
                            }

                            name = bb.BB_read_string(BRTAG);
                            getName = true;
                            break;
                        case 2U:
                            key = bb.BB_read_uint32(BRTAG);
                            break;
                        case 3U:
                            type = bb.BB_read_string(BRTAG);
                            break;
                        case 4U:
                            options = bb.BB_read_string(BRTAG);
                            break;
                        default:
                            bb.BB_read_skip(BRTAG);
                            break;
                    }
                }
                // The last entry in a buffer has no following name tag to flush it, so it is added
                // here; a buffer without any name tag adds nothing.
                if (getName)
                {
                    Children.Add(new SchemaCollectionEntry(Dispatcher, this)
                    {
                        Name = name,
                        Key = key,
                        Type = type,
                        Options = options
                    });
                }
            }

            // Set only after every buffer is decoded; the Expanded handler and several menu
            // actions check it to decide whether to call Load.
            Loaded = true;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void Link(SELLEVEX.TConnection aConnection)
        {
        }
    }
}
