/*
 * Reports to OnAppStarted handlers whether the updater launched a process after installing.
 */
namespace Ralvovia.VersionControl.Api
{
    public class AppStartedArgs
    {
        public bool IsSuccessful { get; set; }
    }
}
