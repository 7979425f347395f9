using System.Windows;

namespace CrimperUpdate
{
    public partial class App : Application
    {
    }
}
