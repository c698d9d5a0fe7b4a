// Part of the stand-in for the MVVM framework: shows a view model in the window named after it,
// and message boxes through the bound IMessageBoxViewModel.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Stylet
{
    public interface IWindowManager
    {
        void ShowWindow(object viewModel);

        MessageBoxResult ShowMessageBox(string messageBoxText, string caption = "",
            MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None,
            MessageBoxResult defaultResult = MessageBoxResult.None, MessageBoxResult cancelResult = MessageBoxResult.None,
            IDictionary<MessageBoxResult, string> buttonLabels = null);
    }

    public class WindowManager(Func<IMessageBoxViewModel> createMessageBoxViewModel) : IWindowManager
    {
        public void ShowWindow(object viewModel)
        {
            CreateWindow(viewModel).Show();
        }

        public MessageBoxResult ShowMessageBox(string messageBoxText, string caption = "",
            MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None,
            MessageBoxResult defaultResult = MessageBoxResult.None, MessageBoxResult cancelResult = MessageBoxResult.None,
            IDictionary<MessageBoxResult, string> buttonLabels = null)
        {
            var messageBox = createMessageBoxViewModel();
            messageBox.Setup(messageBoxText, caption, buttons, icon, defaultResult, cancelResult, buttonLabels);
            var window = CreateWindow(messageBox);
            window.Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != window);
            window.ShowDialog();
            return messageBox.ClickedButton;
        }

        /// <summary>
        /// The view of "…ViewModel" is the Window "…View" beside it; it gets the view model as its
        /// DataContext, and a screen is activated when its window has loaded.
        /// </summary>
        private static Window CreateWindow(object viewModel)
        {
            var viewModelType = viewModel.GetType();
            var viewName = viewModelType.FullName!.Replace("ViewModel", "View");
            var viewType = viewModelType.Assembly.GetType(viewName)
                           ?? throw new InvalidOperationException($"No view {viewName} for {viewModelType}");
            var window = (Window) Activator.CreateInstance(viewType)!;
            window.DataContext = viewModel;
            if (viewModel is Screen screen)
            {
                window.Title = screen.DisplayName ?? window.Title;
                screen.AttachView(window);
            }

            return window;
        }
    }
}
