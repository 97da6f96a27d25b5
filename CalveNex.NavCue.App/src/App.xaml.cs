using System.Windows;

namespace CalveNex.NavCue.App;

public partial class App : Application
{
}
