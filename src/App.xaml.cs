/*
 * The program's start: App.xaml opens MainWindow.
 */
using System.Windows;

namespace OaPlatform.Desktop;

public partial class App : Application
{
}
