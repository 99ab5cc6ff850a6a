/*
 * Modal prompt for one collection field: a name, a preferred key, a type chosen from FieldTypes
 * and an options string, all read by the caller after a true DialogResult.
 */
using System.Collections.Generic;
using System.Windows;

namespace schemaeditor
{
    public partial class AddCollectionEntryDialog : Window
    {
        public AddCollectionEntryDialog(Window aOwner)
        {
            Owner = aOwner;
            InitializeComponent();
            DataContext = this;
        }

        public string FieldName { get; set; } = "";
        public uint FieldPreferredKey { get; set; }
        /// <summary>
        /// The default, double, is one of the FieldTypes entries.
        /// </summary>
        public string FieldType { get; set; } = "double";
        /// <summary>
        /// Getter-only, so the list instance never changes, though its contents still could.
        /// </summary>
        public List<string> FieldTypes { get; } = new List<string>() {
            "uint64", "int64", "uint32", "int32", "bool", "double", "single", "guid", "string", "bytes" };
        public string FieldOptions { get; set; } = "";
        private void Button_Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
