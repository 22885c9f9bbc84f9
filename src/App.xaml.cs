using System.Windows;

namespace SqlAServer
{
    public partial class App : Application
    {
    }
}
