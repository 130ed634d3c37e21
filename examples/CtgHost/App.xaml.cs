using System.Windows;

namespace CtgHost
{
    public partial class App : Application
    {
    }
}
