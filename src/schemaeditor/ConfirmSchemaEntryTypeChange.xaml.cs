/*
 * Confirmation dialog for changing one schema entry's type. It shows the schema and entry names
 * together with the old and new type and key/tag/wire-type strings, and it lets the user untick
 * MigrateStoreData. OK closes it with a true DialogResult.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.ComponentModel;

namespace schemaeditor
{
    /// <summary>
    /// Interaction logic for ConfirmSchemaEntryTypeChange.xaml
    /// </summary>
    public partial class ConfirmSchemaEntryTypeChange : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Raises no change notification, so it should be set before the bindings first read it.
        /// </summary>
        public bool MigrateStoreDataEnabled { get; set; } = true;

        private bool fMigrateStoreData = true; 
        public bool MigrateStoreData
        {
            get => fMigrateStoreData;
            set
            {
                fMigrateStoreData = value;
                // Raised so that a checkbox bound to this property reflects changes made from
                // code.
                NotifyPropertyChanged();
            }
        }

        public ConfirmSchemaEntryTypeChange()
        {
            InitializeComponent();

            DataContext = this;
        }

        public String? SchemaName { get; set; }
        public String? SchemaEntryName { get; set; }

        public String? OldType { get; set; }
        public String? NewType { get; set; }

        public String? OldKeyTagWireType { get; set; }
        public String? NewKeyTagWireType { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void Button_Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
