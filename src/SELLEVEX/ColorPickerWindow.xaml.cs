/*
 * Modal dialog around a ColorPicker control. The Color property converts between the picker's
 * alpha and RGB channels and a WPF Color, and the OK and Cancel buttons set DialogResult before
 * closing. A caller can set Color, call ShowDialog, and read Color back when the result is true.
 */
namespace SELLEVEX;

using ColorPicker;
using System.Windows;
using System.Windows.Media;

/// <summary> Interaction logic for ColorPickerWindow.xaml </summary>
public partial class ColorPickerWindow : Window
{
    public ColorPickerWindow()
    {
        InitializeComponent();
    }

    public Color Color
    {
        get
        {
            // Each picker channel is cast to byte to build the WPF color, and alpha is taken from
            // the picker as well.
            Color wpf_color = new Color
            {
                A = (byte)Picker.Color.A,
                R = (byte)Picker.Color.RGB_R,
                G = (byte)Picker.Color.RGB_G,
                B = (byte)Picker.Color.RGB_B
            };

            return wpf_color;
        }
        set
        {
            this.Picker.Color.A = value.A;
            this.Picker.Color.RGB_R = value.R;
            this.Picker.Color.RGB_G = value.G;
            this.Picker.Color.RGB_B = value.B;

        }
    }

    private void OK_Button_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog returns the value assigned here to the caller.
        this.DialogResult = true;
        this.Close();
    }

    private void Cancel_Button_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = false;
        this.Close();
    }
}
