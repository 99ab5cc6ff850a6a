using System.Windows;

namespace schemaeditor;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
