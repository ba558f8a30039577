/*
 * Builds the add-in's ribbon when Revit starts. It creates the "WelveVia" tab, gets the modeling
 * panel from RibbonHelper and adds six buttons, each tied to a command type. After that it offers
 * a plugin update.
 */
using Autodesk.Revit.UI;
using WelveVia.Infrastructure.Updates;
using WelveVia.Revit.Commands;
using WelveVia.UI.Ribbon;

namespace WelveVia.Revit
{
    // Aplicação do WelveVia, que o Revit carrega pelo WelveVia.addin: cria a aba "WelveVia"
    // com um botão por comando e oferece a atualização do plugin.
    public class App : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            application.CreateRibbonTab("WelveVia");
            var ribbon = new RibbonHelper(application);
            RibbonPanel painel = ribbon.GetModelagemPanel();

            // Each button takes two names, a tooltip and the command class that runs on click. The
            // two names differ only for Luminária and Licença.
            ribbon.AddPushButton(painel, "Laje", "Laje",
                "Cria a laje pela face externa das paredes externas selecionadas.", typeof(SlabCommand));
            ribbon.AddPushButton(painel, "Porta", "Porta",
                "Porta posicionada a partir de um canto ou de um T, com a boneca informada.", typeof(DoorCommand));
            ribbon.AddPushButton(painel, "Peitoril", "Peitoril",
                "Cria um peitoril sob cada janela da fase escolhida.", typeof(LedgeCommand));
            ribbon.AddPushButton(painel, "Soleira", "Soleira",
                "Cria uma soleira sob o vão de cada porta selecionada.", typeof(SillCommand));
            ribbon.AddPushButton(painel, "Luminaria", "Luminária",
                "Insere luminárias nos ambientes selecionados, no forro ou na laje acima.", typeof(LuminaireCommand));
            ribbon.AddPushButton(painel, "Licenca", "Licença",
                "Abre (ou cria) a licença do WelveVia.", typeof(LicencaCommand));

            // Runs after the buttons exist. If the server reports a newer version and no
            // remind-later date is pending, this shows a modal dialog owned by Revit's main
            // window.
            AtualizacaoPlugin.OferecerAtualizacao(application.MainWindowHandle);
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // Startup holds nothing that needs releasing.
            return Result.Succeeded;
        }
    }
}
