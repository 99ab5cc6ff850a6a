using System.Windows;

namespace autheditor
{
    /// <summary>
    /// The program's start: it opens MainWindow.
    /// </summary>
    public partial class App : Application
    {
    }
}
