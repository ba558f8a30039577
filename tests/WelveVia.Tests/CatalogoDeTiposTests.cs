/*
 * Tests CatalogoDeTipos against a project document that already holds two door types and a default
 * template, saved to a temporary file, that holds two doors and a floor type. The checks cover
 * three things: the name list merges both sources without repeats and in order; clearing the
 * template path leaves only the project's types; and Resolver returns the project's own type,
 * copies a template-only type into the project, or gives an error. xUnit builds a new instance for
 * each test, so every test gets its own documents and template file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using WelveVia.Infrastructure.Templates;
using Xunit;

namespace WelveVia.Tests;

// O catálogo pelo substituto da API do Revit: o modelo padrão é um documento gravado no "disco" dele.
public class CatalogoDeTiposTests
{
    /// <summary>
    /// The catalog is handed this Application, whose DefaultProjectTemplate is pointed at the saved
    /// template; one test blanks it.
    /// </summary>
    private readonly Application _app = new();
    private readonly Document _projeto = new();
    /// <summary>
    /// The project's types, keyed as "Family - Type". Resolver must return these exact instances,
    /// not copies.
    /// </summary>
    private readonly Dictionary<string, ElementType> _doProjeto = new();

    public CatalogoDeTiposTests()
    {
        // modelo padrão: uma porta que o projeto já tem, uma que ele não tem e um tipo de piso
        var padrao = new Document();
        var familia = new Family(padrao) { Name = "Porta de giro" };
        Porta(padrao, familia, "80x210");
        Porta(padrao, familia, "90x210");
        new FloorType(padrao) { Name = "Piso 10 cm" };
        // The Guid gives each test instance its own template file. PathName is read only after
        // SaveAs has set it.
        padrao.SaveAs(Path.Combine(Path.GetTempPath(), "padrao-" + Guid.NewGuid() + ".rte"));
        _app.DefaultProjectTemplate = padrao.PathName;

        // The 80x210 door is in both the project and the template, so the merged list must show it
        // once.
        _doProjeto["Porta de giro - 80x210"] = Porta(_projeto, new Family(_projeto) { Name = "Porta de giro" }, "80x210");
        _doProjeto["Porta de correr - 120x210"] = Porta(_projeto, new Family(_projeto) { Name = "Porta de correr" }, "120x210");
    }

    /// <summary>
    /// Every door gets the OST_Doors category so that it matches the category the catalog is built
    /// with.
    /// </summary>
    private static FamilySymbol Porta(Document doc, Family familia, string nome) =>
        new(doc) { Family = familia, Name = nome, Category = Category.GetCategory(doc, BuiltInCategory.OST_Doors) };

    /// <summary>
    /// The " - " separator matches the format of the keys in _doProjeto.
    /// </summary>
    private CatalogoDeTipos Catalogo() =>
        new(_projeto, _app, _doProjeto, "FamilySymbol", BuiltInCategory.OST_Doors, null, " - ");

    [Fact]
    public void Nomes_JuntaProjetoEModeloPadraoSemRepetir_Ordenados()
    {
        CatalogoDeTipos catalogo = Catalogo();

        // Three names: the project's two plus the template-only 90x210. The floor type is left out
        // because it is not a door, and "correr" sorts before "giro".
        Assert.Equal(new[] { "Porta de correr - 120x210", "Porta de giro - 80x210", "Porta de giro - 90x210" }, catalogo.Nomes());
        Assert.Equal(3, catalogo.Total);
    }

    [Fact]
    public void SemModeloPadrao_SoOsTiposDoProjeto()
    {
        // With an empty template path, only the two project types remain.
        _app.DefaultProjectTemplate = "";

        Assert.Equal(new[] { "Porta de correr - 120x210", "Porta de giro - 80x210" }, Catalogo().Nomes());
    }

    [Fact]
    public void Resolver_DaOTipoDoProjeto_CopiaODoModeloPadrao_EDaErroParaNomeDesconhecido()
    {
        CatalogoDeTipos catalogo = Catalogo();

        Assert.Same(_doProjeto["Porta de giro - 80x210"], catalogo.Resolver("Porta de giro - 80x210", out string erro));
        Assert.Null(erro);

        // The template-only type comes back as a FamilySymbol that the project can find by its Id,
        // and it keeps the bare type name "90x210". Resolving it again returns the same copy, so
        // no second copy is made.
        var copia = Assert.IsType<FamilySymbol>(catalogo.Resolver("Porta de giro - 90x210", out erro));
        Assert.Null(erro);
        Assert.Same(copia, _projeto.GetElement(copia.Id));
        Assert.Equal("90x210", copia.Name);
        Assert.Same(copia, catalogo.Resolver("Porta de giro - 90x210", out _));

        // An unknown name gives null and a non-empty error message.
        Assert.Null(catalogo.Resolver("Porta inexistente", out erro));
        Assert.False(string.IsNullOrEmpty(erro));
    }
}
