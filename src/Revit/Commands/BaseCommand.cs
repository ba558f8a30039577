using System.Windows.Interop;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using WelveVia.Infrastructure.Licensing;
using WelveVia.UI.Forms;

namespace WelveVia.Revit.Commands
{
    // Base dos comandos de modelagem: mantém a licença em vigor e guarda o Revit aberto
    // (UiApp, UiDoc, Doc) para o ExecuteCommand de cada comando.
    public abstract class BaseCommand : IExternalCommand
    {
        protected UIApplication UiApp { get; private set; }
        protected UIDocument UiDoc { get; private set; }
        protected Document Doc { get; private set; }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Sem licença válida: abre a licença, como o LicencaCommand, e só segue se for ativada.
            if (LicenseManager.LicencaAtual() == null)
            {
                var licenca = new LicencaForm();
                new WindowInteropHelper(licenca).Owner = commandData.Application.MainWindowHandle;
                licenca.ShowDialog();
                if (!licenca.Ativada)
                    return Result.Cancelled;
            }

            UiApp = commandData.Application;
            UiDoc = UiApp.ActiveUIDocument;
            Doc = UiDoc.Document;
            return ExecuteCommand();
        }

        protected abstract Result ExecuteCommand();

        protected void Alerta(string titulo, string mensagem, string subtitulo)
        {
            AlertaForm.Mostrar(UiApp.MainWindowHandle, titulo, mensagem, subtitulo);
        }

        protected bool Confirmar(string titulo, string mensagem, string subtitulo)
        {
            return AlertaForm.Confirmar(UiApp.MainWindowHandle, titulo, mensagem, subtitulo);
        }
    }
}
