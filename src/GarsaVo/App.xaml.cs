using System.Windows;

namespace GarsaVo;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
