// Exemplo de hospedeiro: faz a parte do Revit, e só ela, sobre o substituto da API do Revit.
// Lê o WelveVia.addin ao lado do WelveVia.dll, carrega o assembly, cria a classe que o manifesto
// nomeia, chama OnStartup e lista os botões da fita. Com o nome de um botão como argumento, roda
// o comando desse botão sobre um projeto vazio, como um clique no Revit.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace WelveVia.Examples.Host
{
    internal static class Program
    {
        // As janelas do WPF pedem a thread STA, como a do Revit.
        [STAThread]
        private static int Main(string[] args)
        {
            string pasta = AppContext.BaseDirectory;
            XElement addIn = XDocument.Load(Path.Combine(pasta, "WelveVia.addin")).Root.Element("AddIn");
            Assembly plugin = Assembly.LoadFrom(Path.Combine(pasta, (string)addIn.Element("Assembly")));
            var app = (IExternalApplication)plugin.CreateInstance((string)addIn.Element("FullClassName"));

            var revit = new UIControlledApplication();
            Console.WriteLine("OnStartup: " + app.OnStartup(revit));

            var botoes = revit.GetRibbonPanels("WelveVia").SelectMany(p => p.GetItems()).OfType<PushButton>().ToList();
            foreach (PushButton botao in botoes)
                Console.WriteLine($"  {botao.Name,-10} {botao.ItemText,-10} {botao.ClassName}  ({botao.ToolTip})");

            if (args.Length > 0)
            {
                PushButton clicado = botoes.FirstOrDefault(b => b.Name == args[0]);
                if (clicado == null)
                {
                    Console.WriteLine("Botão não encontrado: " + args[0]);
                    return 1;
                }

                var comando = (IExternalCommand)Assembly.LoadFrom(clicado.AssemblyName).CreateInstance(clicado.ClassName);
                var dados = new ExternalCommandData
                {
                    Application = new UIApplication(new Application()) { ActiveUIDocument = new UIDocument(new Document()) }
                };
                string mensagem = "";
                Console.WriteLine(clicado.Name + ": " + comando.Execute(dados, ref mensagem, new ElementSet()));
            }

            Console.WriteLine("OnShutdown: " + app.OnShutdown(revit));
            return 0;
        }
    }
}
