using System.Windows;
namespace WpfDash
{
    public partial class App : Application
    {
    }
}
