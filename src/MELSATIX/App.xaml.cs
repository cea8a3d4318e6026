using System.Windows;

namespace MELSATIX
{
    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application
    {
    }
}
