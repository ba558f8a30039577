using System;
using System.Windows;
using System.Windows.Controls;
using WelveVia.UI.ViewModels;

namespace WelveVia.UI.Views;

/// <summary>
/// View para inserção de portas
/// </summary>
public partial class DoorWindow : Window
{
    /// <summary>
    /// Set only by the constructor that takes a view model. The parameterless path leaves it null.
    /// </summary>
    private DoorWindowViewModel? _viewModel;

    /// <summary>
    /// Construtor padrão (para Design)
    /// </summary>
    public DoorWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Construtor com ViewModel
    /// </summary>
    public DoorWindow(DoorWindowViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;
    }

    /// <summary>
    /// Evento Loaded da janela
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Initialize clears the type list before refilling it, so this repeated call does not
        // duplicate entries.
        _viewModel?.Initialize();
    }

    /// <summary>
    /// Botão OK: encerra o diálogo com resultado verdadeiro
    /// </summary>
    private void OnOk(object sender, RoutedEventArgs e)
    {
        // On a window shown with ShowDialog, assigning DialogResult closes it and makes ShowDialog
        // return true.
        DialogResult = true;
    }

    /// <summary>
    /// Evento Closed da janela
    /// </summary>
    private void Window_Closed(object sender, EventArgs e)
    {
        _viewModel?.Cleanup();
    }
}
