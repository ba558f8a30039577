using System.Windows;
using WelveVia.UI.ViewModels;

namespace WelveVia.UI.Services;

/// <summary>
/// Diálogos e mensagens da UI
/// </summary>
public interface IDialogService
{
    bool? ShowDialog<TViewModel>(TViewModel viewModel) where TViewModel : BaseViewModel;

    void ShowMessage(string title, string message, MessageBoxButton button = MessageBoxButton.OK);
}
