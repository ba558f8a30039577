using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WelveVia.UI.ViewModels;

/// <summary>
/// Classe base para ViewModels com suporte a INotifyPropertyChanged
/// </summary>
public abstract class BaseViewModel : INotifyPropertyChanged
{
    private string? _title;
    private bool _isLoading;

    /// <summary>
    /// Evento disparado quando uma propriedade muda
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Título da janela/dialog
    /// </summary>
    public string? Title
    {
        get => _title;
        set
        {
            // Raises nothing when the value is unchanged, which keeps bindings from re-reading the
            // same value.
            if (_title != value)
            {
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }
    }

    /// <summary>
    /// Indica se está carregando dados
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            if (_isLoading != value)
            {
                _isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
            }
        }
    }

    /// <summary>
    /// Dispara o evento PropertyChanged
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // With no argument, CallerMemberName fills in the calling member's name, e.g. "Title" when
        // called from within the Title setter.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Inicializa o ViewModel (chamado quando o diálogo é aberto)
    /// </summary>
    public virtual void Initialize()
    {
    }

    /// <summary>
    /// Finaliza o ViewModel (chamado quando o diálogo é fechado)
    /// </summary>
    public virtual void Cleanup()
    {
    }
}
