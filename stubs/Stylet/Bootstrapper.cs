// Stand-in for the MVVM framework that the Elevator's App.xaml, Bootstrapper and ShellViewModel
// use, which is not served here: the application loader, the bootstrapper, the container, screens
// and the window manager, with only the members that the Elevator calls.
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using StyletIoC;

[assembly: XmlnsDefinition("https://github.com/canton7/Stylet", "Stylet")]

namespace Stylet
{
    public interface IBootstrapper
    {
        void Setup(Application application);
    }

    /// <summary>
    /// Placed in the application's resources; the bootstrapper set on it takes over the
    /// application's start, exit and unhandled exceptions.
    /// </summary>
    public class ApplicationLoader : ResourceDictionary
    {
        private IBootstrapper bootstrapper;

        public IBootstrapper Bootstrapper
        {
            get => bootstrapper;
            set
            {
                bootstrapper = value;
                bootstrapper.Setup(Application.Current);
            }
        }
    }

    /// <summary>
    /// On start: OnStart, ConfigureIoC, Configure, then the root view model is created by the
    /// container and shown in its window, then OnLaunch.
    /// </summary>
    public abstract class Bootstrapper<TRootViewModel> : IBootstrapper where TRootViewModel : class
    {
        public void Setup(Application application)
        {
            application.Startup += (sender, e) => Start();
            application.Exit += (sender, e) => OnExit(e);
            application.DispatcherUnhandledException += (sender, e) => OnUnhandledException(e);
        }

        private void Start()
        {
            OnStart();
            var builder = new StyletIoCBuilder();
            builder.Bind<IWindowManager>().To<WindowManager>();
            ConfigureIoC(builder);
            var container = builder.BuildContainer(typeof(IWindowManager));
            Configure();
            container.Get<IWindowManager>().ShowWindow(container.Get<TRootViewModel>());
            OnLaunch();
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void ConfigureIoC(IStyletIoCBuilder builder)
        {
        }

        protected virtual void Configure()
        {
        }

        protected virtual void OnLaunch()
        {
        }

        protected virtual void OnExit(ExitEventArgs e)
        {
        }

        protected virtual void OnUnhandledException(DispatcherUnhandledExceptionEventArgs e)
        {
        }
    }
}
