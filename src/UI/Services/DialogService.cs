using System;
using System.Windows;
using WelveVia.UI.ViewModels;
using WelveVia.UI.Views;

namespace WelveVia.UI.Services;

/// <summary>
/// Serviço para gerenciar diálogos e janelas no UI
/// </summary>
public class DialogService : IDialogService
{
    /// <summary>
    /// Abre um diálogo modal e retorna o resultado
    /// </summary>
    /// <typeparam name="TViewModel">Tipo do ViewModel</typeparam>
    /// <param name="viewModel">Instância do ViewModel</param>
    /// <returns>Resultado do diálogo (true para OK, false para Cancel)</returns>
    public bool? ShowDialog<TViewModel>(TViewModel viewModel)
        where TViewModel : BaseViewModel
    {
        if (viewModel == null)
            throw new ArgumentNullException(nameof(viewModel));

        try
        {
            // Determinar qual View usar com base no ViewModel
            Window? window = GetViewForViewModel(viewModel);

            if (window == null)
                throw new InvalidOperationException($"Nenhuma View encontrada para {typeof(TViewModel).Name}");

            // Definir DataContext
            window.DataContext = viewModel;

            // Inicializar o ViewModel
            viewModel.Initialize();

            // Mostrar diálogo modalmente
            bool? result = window.ShowDialog();

            // Limpar o ViewModel
            viewModel.Cleanup();

            return result;
        }
        catch (Exception ex)
        {
            // Errors are reported to the user and returned as false, the same value a cancelled
            // dialog gives.
            ShowMessage("Erro", $"Erro ao abrir diálogo: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Mostra uma mensagem ao usuário
    /// </summary>
    public void ShowMessage(string title, string message, MessageBoxButton button = MessageBoxButton.OK)
    {
        MessageBox.Show(message, title, button, MessageBoxImage.Information);
    }

    /// <summary>
    /// Obtém a View correspondente a um ViewModel
    /// </summary>
    /// <param name="viewModel">Instância do ViewModel</param>
    /// <returns>Window da View correspondente</returns>
    private Window? GetViewForViewModel(object viewModel)
    {
        if (viewModel is DoorWindowViewModel)
            return new DoorWindow();

        return null;
    }
}
