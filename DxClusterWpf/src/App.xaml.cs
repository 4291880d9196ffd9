/*
 * Starts the WPF application through the default Application behaviour.
 */
using System.Windows;

namespace DxClusterWpf
{
    public partial class App : Application
    {
        public App()
        {
        }
    }
}
