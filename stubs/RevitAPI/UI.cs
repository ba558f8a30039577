// Substituto da API do Revit (RevitAPIUI.dll): Autodesk.Revit.UI (comandos, aplicação, fita) e Autodesk.Revit.UI.Selection.
// As imagens da fita ficam em campos object: carregar estas classes não exige o WPF (só ler/gravar Image e LargeImage).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    // Construtor público só no substituto.
    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class UIApplication
    {
        public UIApplication(Application application) { Application = application; }

        public Application Application { get; }

        // Escrita só no substituto.
        public UIDocument ActiveUIDocument { get; set; }
        public IntPtr MainWindowHandle { get; }
    }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
            Selection = new Autodesk.Revit.UI.Selection.Selection();
        }

        public Document Document { get; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; }
    }

    // Construtor público só no substituto; sem a janela do Revit, MainWindowHandle é IntPtr.Zero. Como no Revit, um painel só
    // entra numa aba criada antes com CreateRibbonTab, e nomes de aba (e de painel na aba) não se repetem.
    public class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> _abas = new Dictionary<string, List<RibbonPanel>>();

        public IntPtr MainWindowHandle { get; }

        public void CreateRibbonTab(string tabName)
        {
            if (_abas.ContainsKey(tabName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Tab name \"" + tabName + "\" is already in use.");
            _abas[tabName] = new List<RibbonPanel>();
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            List<RibbonPanel> paineis = Aba(tabName);
            if (paineis.Any(p => p.Name == panelName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Panel name \"" + panelName + "\" is already in use in tab \"" + tabName + "\".");
            var painel = new RibbonPanel(panelName);
            paineis.Add(painel);
            return painel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) => Aba(tabName).ToList();

        private List<RibbonPanel> Aba(string tabName) =>
            _abas.TryGetValue(tabName, out List<RibbonPanel> paineis)
                ? paineis
                : throw new Autodesk.Revit.Exceptions.ArgumentException("The tab \"" + tabName + "\" does not exist.");
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _itens = new List<RibbonItem>();

        internal RibbonPanel(string name) { Name = name; }

        public string Name { get; set; }

        /// <summary>
        /// Only push and pulldown button data are accepted here; Revit also takes other item data,
        /// such as split buttons, combo boxes and text boxes.
        /// </summary>
        public RibbonItem AddItem(RibbonItemData itemData)
        {
            RibbonItem item = itemData is PushButtonData dados ? new PushButton(dados)
                : itemData is PulldownButtonData menu ? new PulldownButton(menu)
                : throw new Autodesk.Revit.Exceptions.ArgumentException("Unsupported ribbon item data.");
            _itens.Add(item);
            return item;
        }

        public IList<RibbonItem> GetItems() => _itens.ToList();
    }

    public abstract class RibbonItemData
    {
        internal RibbonItemData(string name) { Name = name; }

        public string Name { get; set; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
    }

    public abstract class ButtonData : RibbonItemData
    {
        internal ButtonData(string name, string text) : base(name) { Text = text; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
    }

    public class PulldownButtonData : ButtonData
    {
        public PulldownButtonData(string name, string text) : base(name, text) { }
    }

    public abstract class RibbonItem
    {
        internal RibbonItem(RibbonItemData dados)
        {
            Name = dados.Name;
            ItemText = dados.Text;
            ToolTip = dados.ToolTip;
        }

        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
    }

    public abstract class RibbonButton : RibbonItem
    {
        private object _imagem, _imagemGrande;

        internal RibbonButton(ButtonData dados) : base(dados) { }

        public ImageSource Image { get => (ImageSource)_imagem; set => _imagem = value; }
        public ImageSource LargeImage { get => (ImageSource)_imagemGrande; set => _imagemGrande = value; }
    }

    public class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData dados) : base(dados)
        {
            AssemblyName = dados.AssemblyName;
            ClassName = dados.ClassName;
        }

        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public class PulldownButton : RibbonButton
    {
        internal PulldownButton(PulldownButtonData dados) : base(dados) { }

        /// <summary>
        /// The new button is not stored in the pulldown, so nothing lists it afterwards, unlike
        /// Revit, where it becomes one of the pulldown's items.
        /// </summary>
        public PushButton AddPushButton(PushButtonData buttonData) => new PushButton(buttonData);
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Element = 1, Face = 4 }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    // Não há quem clique: as seleções terminam como o Esc no Revit.
    public class Selection
    {
        internal Selection() { }

        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) =>
            throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");

        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) =>
            throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");
    }
}
