/*
 * Main window code-behind. App sets its DataContext at startup.
 */
using System.Windows;

namespace GenericClient
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
