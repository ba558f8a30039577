using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using WelveVia.Infrastructure.Licensing;
using WelveVia.UI.Forms;

namespace WelveVia.Revit.Commands
{
    // Abre (ou cria) a licença do WelveVia em um único comando.
    // Se ainda não existe uma licença salva, mostra o formulário para criar;
    // caso contrário, mostra o formulário de gerenciamento (editar ou apagar a licença).
    [Transaction(TransactionMode.ReadOnly)]
    public class LicencaCommand : Autodesk.Revit.UI.IExternalCommand
    {
        /// <summary>
        /// Always returns Succeeded, also when the user closes either form without saving.
        /// </summary>
        public Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData commandData,
            ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            var owner = commandData.Application.MainWindowHandle;
            // A null value means no saved licence, so the creation form is shown instead of the
            // management form.
            var licenca = LicenseManager.LicencaAtual();
            if (licenca == null)
            {
                // Ainda não existe licença: usa o formulário de criação.
                var criar = new LicencaForm();
                // Setting the Revit main window as the Win32 owner keeps the dialog modal over
                // Revit.
                new WindowInteropHelper(criar).Owner = owner;
                criar.ShowDialog();
            }
            else
            {
                // Já existe licença: abre o gerenciamento (editar ou apagar).
                var form = new GerenciarLicencaForm(licenca, false);
                new WindowInteropHelper(form).Owner = owner;
                form.ShowDialog();
            }
            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }
}
