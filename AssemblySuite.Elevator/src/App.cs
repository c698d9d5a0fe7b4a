/*
 * Parses the process's command-line arguments once at startup into the static Arguments field,
 * before base startup runs, so the rest of the app can read them there.
 */
using AssemblySuite.Elevator.Common;
using System.Windows;

namespace AssemblySuite.Elevator
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static ElevatorArguments Arguments;
        protected override void OnStartup(StartupEventArgs e)
        {
            Arguments = new ElevatorArguments(e.Args);
            base.OnStartup(e);
        }
    }
}
