using System.Windows;

namespace Telrovik
{
    public partial class App : Application
    {
    }
}
