/*
 * Represents one field of a schema collection: name, type, options, the numeric key that holds tag
 * and wire type, and a three-state check used when choosing fields for code generation. Changing
 * Key also announces the derived KeyHex, Tag and WireType values so bindings on them refresh, and
 * JSONObject gives the lower-case JSON form placed in a collection's fields array.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows.Documents;
using System.Windows.Threading;

namespace schemaeditor
{
    public class SchemaCollectionEntry : INotifyPropertyChanged
    {
        private SchemaCollection fParent;

        private uint fKey;
        private string fType;
        private string fName;
        private string fOptions = "";
        private bool? fChecked = null;

        private double fTotalSum;

        /// <summary>
        /// : this() runs first, so Children is set whichever constructor is used.
        /// </summary>
        public SchemaCollectionEntry(Dispatcher aDispatcher, SchemaCollection aParent)
            : this()
        {
            Dispatcher = aDispatcher;
            Parent = aParent;
        }

        /// <summary>
        /// Leaves Dispatcher and Parent null; InquireSchemaCollections uses this form for the "not
        /// loaded yet.." entry.
        /// </summary>
        public SchemaCollectionEntry()
        {
            Children = new List<SchemaCollectionEntry>();
        }



        public Dispatcher Dispatcher { get; private set; }

        public SchemaCollection Parent
        {
            get => fParent;
            set
            {
                fParent = value;
                NotifyPropertyChanged(nameof(Parent));
            }
        }


        /// <summary>
        /// Four notifications are raised because KeyHex, Tag and WireType are computed from Key and
        /// have no setters of their own.
        /// </summary>
        public uint Key
        {
            get => fKey;
            set
            {
                fKey = value;
                NotifyPropertyChanged(nameof(Key));
                NotifyPropertyChanged(nameof(KeyHex));
                NotifyPropertyChanged(nameof(Tag));
                NotifyPropertyChanged(nameof(WireType));
            }
        }

        /// <summary>
        /// Eight upper-case hex digits, zero padded: key 13 gives "0000000D".
        /// </summary>
        public string KeyHex => Key.ToString("X8");

        /// <summary>
        /// Key without its low three bits, as decimal text: key 13 gives "1".
        /// </summary>
        public string Tag => (Key >> 3).ToString();

        public string Type
        {
            get => fType;
            set
            {
                fType = value;
                NotifyPropertyChanged(nameof(Type));
            }
        }

        public string Name
        {
            get => fName;
            set
            {
                fName = value;
                NotifyPropertyChanged(nameof(Name));
            }
        }


        public string Options
        {
            get => fOptions;
            set
            {
                fOptions = value;
                NotifyPropertyChanged(nameof(Options));
            }
        }


        /// <summary>
        /// null means no state was given (ProcessDroppedFiles sets null for fields missing from the
        /// dropped file); GetFieldCheckState maps false to 0, null to -1 and true to 1 or a cached
        /// value.
        /// </summary>
        public bool? Check
        {
            get => fChecked;
            set
            {
                fChecked = value;
                NotifyPropertyChanged(nameof(Check));
            }
        }

        
        public List<SchemaCollectionEntry> Children { get; private set; }

        public double TotalSum
        {
            get => fTotalSum;
            set
            {
                fTotalSum = value;
                NotifyPropertyChanged(nameof(TotalSum));
            }
        }

        public JObject JSONObject => new JObject
        {
            { "name", Name },
            { "key", Key },
            { "type", Type },
            { "options", Options }
        };

        /// <summary>
        /// Low three bits of Key: key 13 gives 5.
        /// </summary>
        public uint WireType => Key & 7;


        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
