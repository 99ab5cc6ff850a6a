/*
 * A window that binds to itself and shows one Text property, implementing INotifyPropertyChanged
 * directly. A right click on the text block, or Ctrl+C or Ctrl+Insert, copies the whole Text to
 * the clipboard, whatever part of it is highlighted.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace storeeditor
{
    /// <summary>
    /// Interaction logic for StatisticsWindow.xaml
    /// </summary>
    public partial class StatisticsWindow : Window,INotifyPropertyChanged
    {
        public StatisticsWindow()
        {   InitializeComponent();
            DataContext=this;
        }
        public string Text
        {   get{return fText;}
            set{fText=value;NotifyPropertyChanged("Text");}
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The Text setter passes its name explicitly, so CallerMemberName supplies a name only for
        /// calls that omit it.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName]string propertyName = "")
        {   PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Starting with an empty string means a copy before any Text is set puts an empty string
        /// on the clipboard rather than null.
        /// </summary>
        private string fText="";

        private void TextBlock_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {   Clipboard.SetText(Text);
        }

        private void TextBlock_KeyDown(object sender, KeyEventArgs e)
        {   if(e.Key==Key.C || e.Key==Key.Insert)
            {   if((Keyboard.Modifiers & ModifierKeys.Control)!=0)
                {   Clipboard.SetText(Text);
                }
            }
        }
    }
}
