// Part of the stand-in for the MVVM framework: a view model shown in a window by the window
// manager.
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Stylet
{
    public class Screen : INotifyPropertyChanged
    {
        private string displayName;
        private bool isActivated;
        private Window view;

        public event PropertyChangedEventHandler PropertyChanged;

        public string DisplayName
        {
            get => displayName;
            set => SetAndNotify(ref displayName, value);
        }

        /// <summary>
        /// Closes the window that shows this screen.
        /// </summary>
        public void RequestClose()
        {
            view?.Dispatcher.Invoke(view.Close);
        }

        protected virtual void OnInitialActivate()
        {
        }

        protected virtual void OnViewLoaded()
        {
        }

        protected void SetAndNotify<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Once the window has loaded, the screen is activated (OnInitialActivate the first time)
        /// and told that its view has loaded.
        /// </summary>
        internal void AttachView(Window window)
        {
            view = window;
            window.Loaded += (sender, e) =>
            {
                if (!isActivated)
                {
                    isActivated = true;
                    OnInitialActivate();
                }

                OnViewLoaded();
            };
        }
    }
}
