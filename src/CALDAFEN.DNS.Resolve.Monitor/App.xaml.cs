using System.Windows;

namespace CALDAFEN.DNS.Resolve.Monitor;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
