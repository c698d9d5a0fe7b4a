using System.Windows;

namespace AssemblySuite.Elevator.Installation
{
    /// <summary>
    /// Interaction logic for InstallationView.xaml
    /// </summary>
    public partial class InstallationView : Window
    {
        public InstallationView()
        {
            InitializeComponent();
        }
    }
}
