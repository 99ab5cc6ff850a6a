/*
 * A window where the user builds an event payload piece by piece and sends it through the event
 * entry passed to the constructor. Each add click encodes the active tab's input with
 * IMB5Protocol, joins it onto the bytes gathered so far and rebuilds the buffer from the result.
 * It then shows the buffer's remaining size. Clearing starts over from an empty buffer.
 */
using SELLEVEX;
using System;
using System.Windows;
using System.Windows.Controls;

namespace IMBMonitor
{
    public partial class SendEventsWindow : Window
    {
        private readonly TEventEntry fEventEntry;
        /// <summary>
        /// Replaced with a new buffer on each add or clear rather than changed in place.
        /// </summary>
        private TByteBuffer fEventBuffer;

        public SendEventsWindow(TEventEntry aEventEntry)
        {
            this.fEventEntry = aEventEntry;
            this.fEventBuffer = new TByteBuffer(Array.Empty<byte[]>());
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Sends an empty array when the buffer holds nothing.
            fEventEntry.SignalEvent(fEventBuffer.Buffer ?? new byte[0]);
        }

        private void Button_AddElement(object sender, RoutedEventArgs e)
        {
            if (tabControl.SelectedItem == tabEventString)
            {
                fEventBuffer = new TByteBuffer(TByteBuffer.BB_join(fEventBuffer.Buffer, IMB5Protocol.String(StringTextBox.Text)));
            }
            else if (tabControl.SelectedItem == tabEventIntString)
            {
                // A non-numeric integer adds nothing, but the size display below still refreshes.
                if (Int32.TryParse(IntStringIntTextBox.Text, out int lIntValue))
                    fEventBuffer = new TByteBuffer(TByteBuffer.BB_join(fEventBuffer.Buffer, IMB5Protocol.IntString(lIntValue, IntStringStringTextBox.Text)));
            }
            else if (tabControl.SelectedItem == tabEventChangeObject)
            {
                // A non-numeric "from" ID adds nothing; an unparsable "to" ID falls back to a
                // single object.
                if (!Int32.TryParse(ChangeObjectObjectIDFromTextBox.Text, out int lFirstObjectID))
                    return;
                if (!Int32.TryParse(ChangeObjectObjectIDToTextBox.Text, out int lLastObjectID))
                {
                    lLastObjectID = lFirstObjectID;
                }
                // The range is inclusive: from 3 and to 5 adds three elements, for IDs 3, 4 and 5.
                // When "to" is below "from", nothing is added.
                for (int i = lFirstObjectID; i <= lLastObjectID; i++)
                {
                    // The action code is read on every pass from the selected combo item's string
                    // Tag.
                    fEventBuffer = new TByteBuffer(TByteBuffer.BB_join(fEventBuffer.Buffer,
                        IMB5Protocol.ChangeObject(
                            Int32.Parse((ChangeObjectActionCombobox.SelectedItem as System.Windows.Controls.ComboBoxItem).Tag as string),
                            i,
                            ChangeObjectAttributeTextBox.Text)));
                }
            }
            // The early return in the change-object branch skips this update.
            SizeOfBuffer.Text = fEventBuffer.Remaining.ToString();
        }

        private void Button_ClearBuffer(object sender, RoutedEventArgs e)
        {
            fEventBuffer = new TByteBuffer(Array.Empty<byte[]>());
            SizeOfBuffer.Text = fEventBuffer.Remaining.ToString();
        }
    }
}
