using System;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;

namespace WelveVia.UI.Ribbon;

/// <summary>
/// Helper para gerenciar a fita (ribbon) do Revit
/// </summary>
public class RibbonHelper
{
    private readonly UIControlledApplication _application;
    private RibbonPanel? _modelagemPanel;
    private readonly string _pluginPath;
    private readonly string _iconsPath;

    public RibbonHelper(UIControlledApplication application)
    {
        _application = application ?? throw new ArgumentNullException(nameof(application));
        var assembly = Assembly.GetExecutingAssembly();
        // GetDirectoryName can return null. The empty fallback then makes the icons folder the
        // relative path "Icons".
        _pluginPath = Path.GetDirectoryName(assembly.Location) ?? "";
        _iconsPath = Path.Combine(_pluginPath, "Icons");
    }

    /// <summary>
    /// Obtém ou cria o painel "Modelagem" da aba "WelveVia"
    /// </summary>
    public RibbonPanel GetModelagemPanel()
    {
        // Cached, so every button lands on the same panel instead of creating another one. The
        // "WelveVia" tab must already exist when CreateRibbonPanel runs.
        if (_modelagemPanel != null)
            return _modelagemPanel;

        _modelagemPanel = _application.CreateRibbonPanel("WelveVia", "Modelagem");
        return _modelagemPanel;
    }

    /// <summary>
    /// Carrega um ícone do arquivo
    /// </summary>
    private BitmapImage? LoadIcon(string commandName)
    {
        try
        {
            // Procurar pelo arquivo .png com o nome do comando
            string iconPath = Path.Combine(_iconsPath, $"{commandName}.png");

            if (!File.Exists(iconPath))
                return null;

            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(iconPath, UriKind.Absolute);
            // OnLoad reads the whole file at EndInit, so the file is not held open. Freeze makes
            // the bitmap read-only and shareable across threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // Both sizes are fixed, so non-square images are stretched to 24x24, and the same
            // bitmap serves both the large and the small slot.
            bitmap.DecodePixelWidth = 24;
            bitmap.DecodePixelHeight = 24;
            bitmap.EndInit();
            bitmap.Freeze();

            return bitmap;
        }
        catch (Exception)
        {
            // Se falhar, retornar null (ícone vazio)
            return null;
        }
    }

    /// <summary>
    /// Cria um PushButton com configuração de imagem
    /// </summary>
    public PushButton? AddPushButton(
        RibbonPanel panel,
        string buttonName,
        string buttonText,
        string tooltip,
        System.Type commandType)
    {
        var assembly = Assembly.GetExecutingAssembly();

        // Revit loads the command from this assembly file by its full type name, so commandType
        // must be defined in this assembly.
        var buttonData = new PushButtonData(
            buttonName,
            buttonText,
            assembly.Location,
            commandType.FullName ?? "")
        {
            ToolTip = tooltip
        };

        // The cast yields null if AddItem returns another RibbonItem kind, and the caller then
        // gets null with no icon applied.
        PushButton? button = panel.AddItem(buttonData) as PushButton;

        if (button != null)
        {
            // Tentar carregar ícone automaticamente com o nome do comando
            var icon = LoadIcon(buttonName);
            if (icon != null)
            {
                button.LargeImage = icon;
                button.Image = icon;
            }
        }

        return button;
    }

    /// <summary>
    /// Cria um PulldownButton com configuração de imagem
    /// </summary>
    public PulldownButton? AddPulldownButton(
        RibbonPanel panel,
        string pulldownName,
        string pulldownText,
        string tooltip)
    {
        var pulldownData = new PulldownButtonData(pulldownName, pulldownText);

        PulldownButton? pulldown = panel.AddItem(pulldownData) as PulldownButton;

        if (pulldown != null)
        {
            pulldown.ToolTip = tooltip;

            // Tentar carregar ícone automaticamente com o nome do dropdown
            var icon = LoadIcon(pulldownName);
            if (icon != null)
            {
                pulldown.LargeImage = icon;
                pulldown.Image = icon;
            }
        }

        return pulldown;
    }

    /// <summary>
    /// Cria um PushButton dentro de um PulldownButton com configuração de imagem
    /// </summary>
    public PushButton? AddPushButtonToPulldown(
        PulldownButton pulldown,
        string buttonName,
        string buttonText,
        string tooltip,
        System.Type commandType)
    {
        var assembly = Assembly.GetExecutingAssembly();

        var buttonData = new PushButtonData(
            buttonName,
            buttonText,
            assembly.Location,
            commandType.FullName ?? "")
        {
            ToolTip = tooltip
        };

        PushButton? button = pulldown.AddPushButton(buttonData);

        if (button != null)
        {
            // Tentar carregar ícone automaticamente com o nome do botão
            var icon = LoadIcon(buttonName);
            if (icon != null)
            {
                button.LargeImage = icon;
                button.Image = icon;
            }
        }

        return button;
    }
}
