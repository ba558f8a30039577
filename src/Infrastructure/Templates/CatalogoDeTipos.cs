namespace WelveVia.Infrastructure.Templates;

using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

// Tipos que um comando oferece: os do projeto, com os nomes que o comando montou, e os da
// mesma classe e categoria do modelo padrão do Revit, que só vêm para o projeto quando escolhidos.
public class CatalogoDeTipos
{
    private readonly Document _doc;
    private readonly Application _app;
    private readonly string _arquivoPadrao;
    private readonly Dictionary<string, ElementType> _doProjeto;
    private readonly Dictionary<string, ElementId> _doPadrao = new();

    public CatalogoDeTipos(Document doc, Application app, Dictionary<string, ElementType> doProjeto,
        string classe, BuiltInCategory categoria, string recursoNoPadrao, string separador)
    {
        _doc = doc;
        _app = app;
        _doProjeto = new Dictionary<string, ElementType>(doProjeto);
        _arquivoPadrao = string.IsNullOrEmpty(recursoNoPadrao) ? app.DefaultProjectTemplate : recursoNoPadrao;

        // Sem modelo padrão: o catálogo é só o projeto.
        Document padrao = AbrirPadrao(out _);
        if (padrao == null) return;
        try
        {
            foreach (ElementType tipo in new FilteredElementCollector(padrao)
                .OfCategory(categoria).WhereElementIsElementType().OfType<ElementType>())
            {
                if (tipo.GetType().Name != classe) continue;
                string nome = tipo is FamilySymbol s && s.Family != null ? s.Family.Name + separador + s.Name : tipo.Name;
                if (!_doProjeto.ContainsKey(nome)) _doPadrao[nome] = tipo.Id;
            }
        }
        finally
        {
            padrao.Close(false);
        }
    }

    public int Total => _doProjeto.Count + _doPadrao.Count;

    public List<string> Nomes()
    {
        return _doProjeto.Keys.Concat(_doPadrao.Keys).OrderBy(n => n, StringComparer.Ordinal).ToList();
    }

    // Tipo do projeto pelo nome; um tipo do modelo padrão é copiado para o projeto numa transação
    // própria (os comandos chamam fora das suas). Em falha, null e o motivo em erro.
    public ElementType Resolver(string nome, out string erro)
    {
        erro = null;
        if (nome != null && _doProjeto.TryGetValue(nome, out ElementType doProjeto)) return doProjeto;
        if (nome == null || !_doPadrao.TryGetValue(nome, out ElementId idNoPadrao))
        {
            erro = "o tipo \"" + nome + "\" não está no projeto nem no modelo padrão.";
            return null;
        }

        Document padrao = AbrirPadrao(out erro);
        if (padrao == null) return null;
        try
        {
            ICollection<ElementId> copiados;
            using (Transaction tx = new Transaction(_doc, "Trazer tipo do modelo padrão"))
            {
                tx.Start();
                copiados = ElementTransformUtils.CopyElements(padrao, new List<ElementId> { idNoPadrao }, _doc,
                    Transform.Identity, new CopyPasteOptions());
                tx.Commit();
            }

            ElementType copia = copiados.Select(id => _doc.GetElement(id)).OfType<ElementType>().FirstOrDefault();
            if (copia == null)
            {
                erro = "o tipo \"" + nome + "\" não foi copiado do modelo padrão.";
                return null;
            }

            _doPadrao.Remove(nome);
            _doProjeto[nome] = copia;
            return copia;
        }
        catch (Exception ex)
        {
            erro = ex.Message;
            return null;
        }
        finally
        {
            padrao.Close(false);
        }
    }

    private Document AbrirPadrao(out string erro)
    {
        erro = null;
        if (string.IsNullOrEmpty(_arquivoPadrao))
        {
            erro = "o Revit não tem modelo padrão configurado.";
            return null;
        }

        try
        {
            return _app.OpenDocumentFile(_arquivoPadrao);
        }
        catch (Exception ex)
        {
            erro = "não foi possível abrir o modelo padrão (" + ex.Message + ").";
            return null;
        }
    }
}
