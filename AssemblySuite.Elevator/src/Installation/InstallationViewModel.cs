using Stylet;

namespace AssemblySuite.Elevator.Installation
{
    /// <summary>
    /// The installation window's text and progress (0 to 100).
    /// </summary>
    public class InstallationViewModel : Screen
    {
        private string progressText;
        private int progressValue;

        public InstallationViewModel()
        {
            DisplayName = "AssemblySuite Installation";
        }

        public string ProgressText
        {
            get => progressText;
            set => SetAndNotify(ref progressText, value);
        }

        /// <summary>
        /// Also written from thread-pool tasks in ShellViewModel. Values are not clamped here.
        /// </summary>
        public int ProgressValue
        {
            get => progressValue;
            set => SetAndNotify(ref progressValue, value);
        }
    }
}
