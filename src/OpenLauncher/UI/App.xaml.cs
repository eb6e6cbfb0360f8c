using System.Windows;

namespace OpenLauncher.UI
{
    public partial class App : Application
    {
    }
}
