/*
 * Modal dialog that collects an event name and publish/subscribe flags bound to its own
 * properties, which the caller reads after Add closes it.
 */
using System;
using System.Data.Common;
using System.Windows;
using System.Windows.Controls;

namespace IMBMonitor
{
    /// <summary>
    /// Interaction logic for AddEventWindow.xaml
    /// </summary>
    public partial class AddEventWindow : Window
    {
        public AddEventWindow()
        {
            InitializeComponent();
            // Set before DataContext because these properties raise no change notifications.
            Publish = true;
            this.DataContext = this;
            textEventName.Focus();
        }

        public String Eventname { get; set; }
        public Boolean Publish { get; set; }
        public Boolean Subscribe { get; set; }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            // Closes a dialog opened with ShowDialog, returning true.
            this.DialogResult = true;
        }
    }
}
