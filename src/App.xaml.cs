using System.Windows;

namespace HikariDenwaProbe
{
    public partial class App : Application
    {
    }
}
