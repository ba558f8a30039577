using System.Collections.ObjectModel;
using System.Windows.Input;
using WelveVia.UI.Commands;
using WelveVia.Core.Models;

namespace WelveVia.UI.ViewModels;

/// <summary>
/// ViewModel para a janela de inserção de portas
/// </summary>
public class DoorWindowViewModel : BaseViewModel
{
    private DoorParameters? _selectedParameters;
    private string? _selectedDoorType;
    private ObservableCollection<string> _availableDoorTypes;
    private bool _invertOpening = false;
    /// <summary>
    /// Starts true and is copied into every DoorParameters created by UpdateParameters.
    /// </summary>
    private bool _invertHinge = true;

    /// <summary>
    /// Input Command para botão OK
    /// </summary>
    public ICommand OkCommand { get; }

    /// <summary>
    /// Input Command para botão Cancelar
    /// </summary>
    public ICommand CancelCommand { get; }

    public DoorWindowViewModel()
    {
        Title = "Inserir Porta";
        _availableDoorTypes = new ObservableCollection<string>();

        OkCommand = new RelayCommand(ExecuteOk, CanExecuteOk);
        CancelCommand = new RelayCommand(ExecuteCancel);

        // DialogService calls Initialize again before showing. Because the list is cleared first,
        // the types are not duplicated.
        Initialize();
    }

    /// <summary>
    /// Coleção de tipos de porta disponíveis
    /// </summary>
    public ObservableCollection<string> AvailableDoorTypes
    {
        get => _availableDoorTypes;
        set
        {
            if (_availableDoorTypes != value)
            {
                _availableDoorTypes = value;
                OnPropertyChanged(nameof(AvailableDoorTypes));
            }
        }
    }

    /// <summary>
    /// Tipo de porta selecionado
    /// </summary>
    public string? SelectedDoorType
    {
        get => _selectedDoorType;
        set
        {
            if (_selectedDoorType != value)
            {
                _selectedDoorType = value;
                OnPropertyChanged(nameof(SelectedDoorType));
                // Each type change replaces SelectedParameters with a new object. The inversion
                // flags carry over, but any earlier edits to that object are lost.
                UpdateParameters();
            }
        }
    }

    /// <summary>
    /// Parâmetros da porta selecionada
    /// </summary>
    public DoorParameters? SelectedParameters
    {
        get => _selectedParameters;
        set
        {
            if (_selectedParameters != value)
            {
                _selectedParameters = value;
                OnPropertyChanged(nameof(SelectedParameters));
            }
        }
    }

    /// <summary>
    /// Inverte o lado de abertura da porta
    /// </summary>
    public bool InvertOpening
    {
        get => _invertOpening;
        set
        {
            if (_invertOpening != value)
            {
                _invertOpening = value;
                OnPropertyChanged(nameof(InvertOpening));
                // Mirrors the flag into the current parameters. With none yet, UpdateParameters
                // copies it when a type is chosen.
                if (_selectedParameters != null)
                {
                    _selectedParameters.InvertOpening = value;
                }
            }
        }
    }

    /// <summary>
    /// Inverte o lado da dobradiça (abertura para dentro/fora)
    /// </summary>
    public bool InvertHinge
    {
        get => _invertHinge;
        set
        {
            if (_invertHinge != value)
            {
                _invertHinge = value;
                OnPropertyChanged(nameof(InvertHinge));
                if (_selectedParameters != null)
                {
                    _selectedParameters.InvertHinge = value;
                }
            }
        }
    }

    public override void Initialize()
    {
        base.Initialize();

        // Carregar tipos de porta padrão
        AvailableDoorTypes.Clear();
        // The three fixed types are the only choices. The dialog offers no other source.
        AvailableDoorTypes.Add("Porta 80cm x 210cm");
        AvailableDoorTypes.Add("Porta 90cm x 210cm");
        AvailableDoorTypes.Add("Porta 100cm x 210cm");

        if (AvailableDoorTypes.Count > 0)
        {
            // On a repeated Initialize the same string is assigned, the setter sees no change, and
            // the existing SelectedParameters are kept.
            SelectedDoorType = AvailableDoorTypes[0];
        }
    }

    /// <summary>
    /// Atualiza os parâmetros com base no tipo selecionado
    /// </summary>
    private void UpdateParameters()
    {
        if (string.IsNullOrEmpty(SelectedDoorType))
            return;

        SelectedParameters = new DoorParameters
        {
            TypeName = SelectedDoorType,
            BonecaGap = 0.5,
            InvertOpening = InvertOpening,
            InvertHinge = InvertHinge
        };
    }

    /// <summary>
    /// Executa a ação do botão OK
    /// </summary>
    private void ExecuteOk()
    {
        if (SelectedParameters?.IsValid() == true)
        {
            IsLoading = true;
            IsLoading = false;
        }
    }

    /// <summary>
    /// Verifica se o botão OK pode ser executado
    /// </summary>
    private bool CanExecuteOk()
    {
        // OK is enabled only while parameters exist and IsValid returns true.
        return SelectedParameters?.IsValid() == true;
    }

    /// <summary>
    /// Executa a ação do botão Cancelar
    /// </summary>
    private void ExecuteCancel()
    {
    }

    public override void Cleanup()
    {
        base.Cleanup();
        // Only the type list is emptied. SelectedDoorType and SelectedParameters keep their last
        // values for the caller.
        AvailableDoorTypes?.Clear();
    }
}
