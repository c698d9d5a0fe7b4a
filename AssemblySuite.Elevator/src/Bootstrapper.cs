using AssemblySuite.Elevator.Common;
using AssemblySuite.Elevator.Shell;
using Microsoft.Extensions.Configuration;
using Stylet;
using StyletIoC;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace AssemblySuite.Elevator
{
    public class Bootstrapper : Bootstrapper<ShellViewModel>
    {
        public IConfigurationRoot Configuration { get; set; }

        protected override void OnStart()
        {
        }

        // Configure the IoC container in here
        protected override void ConfigureIoC(IStyletIoCBuilder builder)
        {
            // Requests for IMessageBoxViewModel resolve to MessageBoxViewModel.
            builder.Bind<IMessageBoxViewModel>().To<MessageBoxViewModel>();
        }

        protected override void Configure()
        {
        }

        //Called after the IOC is configured and all default models are loaded.
        protected override void OnLaunch()
        {
        }

        //Called if the shell is closed for any reason.
        protected override void OnExit(ExitEventArgs e)
        {
            // Logs the code the process returns to whoever started it.
            Logger.Log("Exiting with code " + e.ApplicationExitCode.ToString());
        }

        protected override void OnUnhandledException(DispatcherUnhandledExceptionEventArgs e)
        {
            // Only logs the exception. Handled is left false, so it still ends the application.
            Logger.Log("Unhandled Exception", e.Exception);
        }

    }
}
