using System.Windows;

namespace GarbeRo;

public partial class App : Application
{
}
