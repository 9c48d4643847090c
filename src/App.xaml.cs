using System.Windows;

namespace ZalleTix
{
    public partial class App : Application
    {
    }
}
