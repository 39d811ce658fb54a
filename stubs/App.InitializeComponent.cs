// Stand-in for the test build: on Windows the XAML compiler generates App.InitializeComponent from
// App.xaml. The tests never start the application, so it has nothing to load.
namespace Bralalin.Windows;

public partial class App
{
    private void InitializeComponent() { }
}
