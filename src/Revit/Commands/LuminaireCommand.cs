/*
 * Places lighting fixture instances in the rooms the user picks. Rooms are grouped by level name,
 * the lighting fixture types become a catalog, and a form returns the chosen rooms, type and count
 * per room. Inside one transaction, each room yields candidate XY points and Localizar finds a
 * host above each point. The search uses a ReferenceIntersector over a temporary 3D view when that
 * view can be created; otherwise it projects onto cached downward faces of collected elements.
 * Skipped points, skipped rooms and creation failures are counted and reported in a closing
 * summary alert, and the temporary view is deleted before commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using WelveVia.Infrastructure.Templates;
using WelveVia.UI.Forms;

namespace WelveVia.Revit.Commands
{
    /// <summary>
    /// Manual transaction mode lets the command open its own Transaction. Manual regeneration is
    /// why Regenerate is called explicitly after activating the type and after creating the view.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class LuminaireCommand : BaseCommand
    {
        private const string Titulo = "Luminária";

        /// <summary>
        /// The outer catch turns any exception, including one rethrown after a rollback, into an
        /// alert with the full exception text and Result.Failed.
        /// </summary>
        protected override Result ExecuteCommand()
        {
            try
            {
                // Agrupa os ambientes do projeto por nível
                var porNivel = new Dictionary<string, List<Room>>();
                // Rooms are keyed by level name, so two levels with the same name share one list.
                // Rooms without a level are grouped under "Sem nível" and are skipped later when
                // placing.
                foreach (Room ambiente in new FilteredElementCollector(Doc)
                             .OfCategory(BuiltInCategory.OST_Rooms)
                             .WhereElementIsNotElementType()
                             .OfType<Room>())
                {
                    string nivel = ambiente.Level != null ? ambiente.Level.Name : "Sem nível";
                    if (!porNivel.TryGetValue(nivel, out var lista))
                    {
                        lista = new List<Room>();
                        porNivel[nivel] = lista;
                    }
                    lista.Add(ambiente);
                }

                // An empty dictionary means the project has no rooms; this ends with Succeeded
                // rather than Failed, and nothing has been changed yet.
                if (porNivel.Count == 0)
                {
                    Alerta(Titulo, "Nenhum ambiente encontrado no projeto.", "Erro");
                    return Result.Succeeded;
                }

                // Catálogo único: todos os FamilySymbols da categoria de luminárias.
                var tiposDoProjeto = new Dictionary<string, ElementType>();
                // Each key is "Family : Type". The type name comes from ALL_MODEL_TYPE_NAME, falls
                // back to symbol.Name when its string is null, and falls back to the family name
                // when the parameter is missing. For example, family "Downlight" with type "60W"
                // gives "Downlight : 60W"; a later symbol with the same key overwrites the earlier
                // one.
                foreach (FamilySymbol symbol in new FilteredElementCollector(Doc)
                             .OfCategory(BuiltInCategory.OST_LightingFixtures)
                             .OfClass(typeof(FamilySymbol))
                             .OfType<FamilySymbol>())
                {
                    var tipoParam = symbol.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME);
                    string nomeTipo = tipoParam != null ? (tipoParam.AsString() ?? symbol.Name) : symbol.Family.Name;
                    tiposDoProjeto[$"{symbol.Family.Name} : {nomeTipo}"] = symbol;
                }
                // The separator argument is the same " : " literal used to build the keys above.
                var catalogo = new CatalogoDeTipos(
                    Doc,
                    UiApp.Application,
                    tiposDoProjeto,
                    "FamilySymbol",
                    BuiltInCategory.OST_LightingFixtures,
                    null,
                    " : ");
                if (catalogo.Total == 0)
                {
                    Alerta(Titulo, "Nenhuma luminária carregada no projeto.", "Erro");
                    return Result.Succeeded;
                }

                // Cancelling the form ends the command before any transaction is opened, so the
                // model is left untouched.
                var form = new LuminariaForm(porNivel, catalogo.Nomes());
                new WindowInteropHelper(form).Owner = UiApp.MainWindowHandle;
                form.ShowDialog();
                if (!form.Confirmado)
                {
                    return Result.Succeeded;
                }

                // The resolved element is cast with as, so a result that is not a FamilySymbol
                // also becomes null and goes to the error alert together with erroTipo.
                var tipoFamilia = catalogo.Resolver(form.TipoSelecionado, out string? erroTipo) as FamilySymbol;
                if (tipoFamilia == null)
                {
                    Alerta(Titulo, "Não foi possível trazer a luminária para o projeto: " + erroTipo, "Erro");
                    return Result.Succeeded;
                }

                // Baseada em face: inserida pela referência da face encontrada. Hospedada em
                // forro: inserida pelo ponto com o elemento hospedeiro.
                FamilyPlacementType placement = tipoFamilia.Family.FamilyPlacementType;
                // Only two placement types go on. WorkPlaneBased families are placed on a face
                // reference, and OneLevelBasedHosted families are placed by point with a host
                // element. Any other type ends the command before the transaction starts.
                bool baseadaEmFace = placement == FamilyPlacementType.WorkPlaneBased;
                bool hospedeiraForro = placement == FamilyPlacementType.OneLevelBasedHosted;
                if (!baseadaEmFace && !hospedeiraForro)
                {
                    Alerta(Titulo,
                        $"A família \"{tipoFamilia.Family.Name}\" não pode ser colocada automaticamente " +
                        $"(tipo de inserção: {placement}).\n\n" +
                        "Use uma luminária baseada em face ou baseada em forro.",
                        "Erro");
                    return Result.Succeeded;
                }

                // Baseada em face: procura no forro, na laje e na cobertura.
                // Hospedada em forro: procura só no forro.
                var categorias = new List<BuiltInCategory>();
                // The same category list feeds both the intersector filter and the fallback
                // collector. Ceiling-hosted families search ceilings only, and face-based ones
                // also search floors and roofs.
                if (!hospedeiraForro)
                {
                    categorias.Add(BuiltInCategory.OST_Ceilings);
                    categorias.Add(BuiltInCategory.OST_Floors);
                    categorias.Add(BuiltInCategory.OST_Roofs);
                }
                else
                {
                    categorias.Add(BuiltInCategory.OST_Ceilings);
                }

                // The counters feed the summary. In multi-point mode semCobertura counts uncovered
                // points; in single-point mode it counts rooms where no candidate found a host.
                int inseridas = 0;
                int semCobertura = 0;
                int ambientesSemArea = 0;
                int ambientesSemNivel = 0;
                int falhasCriacao = 0;
                string? primeiroErroCriacao = null;

                using (var transaction = new Transaction(Doc, "Inserir Luminárias"))
                {
                    transaction.Start();
                    try
                    {
                        // Garante que o tipo está ativo antes do NewFamilyInstance.
                        if (!tipoFamilia.IsActive)
                        {
                            // NewFamilyInstance needs an active symbol. The regeneration is
                            // required because the command runs with manual regeneration.
                            tipoFamilia.Activate();
                            Doc.Regenerate();
                        }

                        // Vista 3D temporária para os raios de projeção. É descartada no fim,
                        // dentro da mesma transação.
                        View3D vistaTemporaria = CriarVistaTemporaria();

                        // When no temporary view exists, raio stays null. The elements to search
                        // are then collected once, and Localizar takes its projection path for
                        // every point.
                        ReferenceIntersector raio = null;
                        if (vistaTemporaria != null)
                        {
                            var filtro = new ElementMulticategoryFilter(categorias);
                            raio = new ReferenceIntersector(filtro, FindReferenceTarget.Face, vistaTemporaria);
                            // Linked model faces are searched only for face-based families, so
                            // ceiling-hosted placement only hits elements of this document.
                            raio.FindReferencesInRevitLinks = baseadaEmFace;
                        }

                        List<Element> alvos = null;
                        // Downward faces are computed once per element id and reused across all
                        // rooms and points in this run.
                        var cacheFaces = new Dictionary<ElementId, List<FaceHospedeira>>();
                        if (raio == null)
                        {
                            alvos = ColetarElementosAlvo(categorias);
                        }

                        foreach (Room ambiente in form.AmbientesSelecionados)
                        {
                            // A non-positive area marks an unplaced or unbounded room, which is
                            // counted and skipped.
                            if (ambiente.Area <= 0)
                            {
                                ambientesSemArea++;
                                continue;
                            }

                            Level nivelAmbiente = ambiente.Level;
                            if (nivelAmbiente == null)
                            {
                                ambientesSemNivel++;
                                continue;
                            }

                            // Rays start 30 cm above the room's level, converted to internal feet
                            // (about 0.984 ft). For example, a level at 9.843 ft gives a start of
                            // about 10.827 ft. Hosts below this height are not found.
                            double alturaLuminaria = nivelAmbiente.Elevation + UnitUtils.ConvertToInternalUnits(30, UnitTypeId.Centimeters);
                            BoundingBoxXYZ caixaAmbiente = ambiente.get_BoundingBox(null);

                            // With a count of 1 or less, the points are alternative spots for one
                            // fixture: the room center first, then grid points. Otherwise each
                            // point is its own fixture.
                            var posicoes = form.QuantidadePorAmbiente <= 1
                                ? PontosParaUmaLuminaria(ambiente, caixaAmbiente)
                                : GerarPontosDistribuidos(ambiente, caixaAmbiente, form.QuantidadePorAmbiente);

                            // In single mode the loop stops after the first creation attempt,
                            // whether it succeeded or failed. In multi mode every point is tried.
                            bool localizacaoUnica = form.QuantidadePorAmbiente <= 1;
                            bool tentouCriar = false;
                            foreach (var posicao in posicoes)
                            {
                                // The room's bounding-box bottom Z is passed along only for the
                                // projection fallback. The bounding box is read with a null view.
                                Alvo alvo = Localizar(raio, alvos, cacheFaces,
                                    posicao.Item1, posicao.Item2,
                                    alturaLuminaria, caixaAmbiente.Min.Z);

                                if (alvo == null)
                                {
                                    if (!localizacaoUnica) semCobertura++;
                                    continue;
                                }

                                try
                                {
                                    // Face-based instances take the face reference with BasisX as
                                    // the reference direction. Hosted ones take the point, the
                                    // host element and NonStructural.
                                    if (baseadaEmFace)
                                    {
                                        Doc.Create.NewFamilyInstance(alvo.Face, alvo.Ponto, XYZ.BasisX, tipoFamilia);
                                    }
                                    else
                                    {
                                        Doc.Create.NewFamilyInstance(alvo.Ponto, tipoFamilia, alvo.Hospedeiro,
                                            Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                                    }
                                    inseridas++;
                                    tentouCriar = true;
                                    if (localizacaoUnica) break;
                                }
                                catch (Exception exCriacao)
                                {
                                    falhasCriacao++;
                                    primeiroErroCriacao = primeiroErroCriacao ?? exCriacao.Message;
                                    tentouCriar = true;
                                    if (localizacaoUnica) break;
                                }
                            }
                            // In single mode, a room whose candidates all lacked a host counts
                            // once as uncovered.
                            if (localizacaoUnica && !tentouCriar) semCobertura++;
                        }

                        // The temporary view is deleted before commit so it does not stay in the
                        // model. On an exception, the rollback discards it along with everything
                        // else.
                        if (vistaTemporaria != null)
                        {
                            Doc.Delete(vistaTemporaria.Id);
                            vistaTemporaria = null;
                        }

                        transaction.Commit();
                    }
                    catch (Exception)
                    {
                        // Rolls back only a started transaction, then rethrows to the outer catch,
                        // which reports the failure.
                        if (transaction.HasStarted()) transaction.RollBack();
                        throw;
                    }
                }

                // The uncovered-points line names only ceilings for hosted families, and ceilings,
                // floors, roofs and links for face-based ones.
                string resumo = $"{inseridas} luminárias inseridas.";
                if (semCobertura > 0)
                    resumo += $"\n{semCobertura}" + (hospedeiraForro
                        ? " ponto(s) sem forro acima (pulados)."
                        : " ponto(s) sem forro, laje ou cobertura acima, inclusive nos vínculos (pulados).");
                if (ambientesSemNivel > 0)
                    resumo += $"\n{ambientesSemNivel} ambiente(s) sem nível (pulados).";
                if (ambientesSemArea > 0)
                    resumo += $"\n{ambientesSemArea} ambiente(s) sem área/não delimitado (pulados).";
                if (falhasCriacao > 0)
                    resumo += $"\n{falhasCriacao} luminária(s) não puderam ser criadas: {primeiroErroCriacao}";

                Alerta(Titulo, resumo, "Resumo");
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                Alerta(Titulo, "Erro no plugin Luminária:\n\n" + ex, "Erro");
                return Result.Failed;
            }
        }

        /// <summary>
        /// Vista 3D isométrica temporária para os raios de projeção. Retorna null se não
        /// houver tipo de vista 3D ou se a criação falhar.
        /// </summary>
        private View3D CriarVistaTemporaria()
        {
            try
            {
                // Takes the first ViewFamilyType of the ThreeDimensional family. With none
                // present, the method returns null and the caller uses the projection fallback.
                var isoFamilia = new FilteredElementCollector(Doc)
                    .OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .FirstOrDefault(v => v.ViewFamily == ViewFamily.ThreeDimensional);
                if (isoFamilia == null) return null;

                View3D vista = View3D.CreateIsometric(Doc, isoFamilia.Id);
                // Regenerates because the command uses manual regeneration, so the new view is up
                // to date before the intersector uses it.
                Doc.Regenerate();

                return vista;
            }
            catch (Exception)
            {
                // Any failure here is absorbed; a null return switches the caller to the fallback
                // path.
                return null;
            }
        }

        /// <summary>Coleta os elementos das categorias que podem hospedar a luminária.</summary>
        private List<Element> ColetarElementosAlvo(List<BuiltInCategory> categorias)
        {
            // Gathers instances only, no types, from the host categories. This runs once per
            // command run, not once per room.
            return new FilteredElementCollector(Doc)
                .WherePasses(new ElementMulticategoryFilter(categorias))
                .WhereElementIsNotElementType()
                .ToList();
        }

        /// <summary>
        /// Acha a face hospedeira diretamente acima do ponto via raio vertical, inclusive
        /// em modelos vinculados quando o intersector estiver configurado para isso.
        /// Sem a vista 3D temporária, cai no método antigo de faces inferiores.
        /// </summary>
        private Alvo Localizar(ReferenceIntersector raio,
            List<Element> elementos,
            Dictionary<ElementId, List<FaceHospedeira>> cacheFaces,
            double x, double y, double zInicial, double zAproximado)
        {
            if (raio != null)
            {
                // Casts upward along +Z from (x, y, zInicial). Proximity is the distance along the
                // ray, so the hit Z is zInicial plus Proximity. For example, a start of 10.83 ft
                // and a Proximity of 7.2 give 18.03 ft.
                ReferenceWithContext refCtx = raio.FindNearest(new XYZ(x, y, zInicial), XYZ.BasisZ);
                if (refCtx == null) return null;

                Reference refFace = refCtx.GetReference();
                // Para encontrar o elemento de uma face de modelo vinculado:
                Element hospedeiro = null;
                // For a linked hit, ElementId is the link instance and LinkedElementId is the
                // element inside the linked document, so the host is read from that document.
                if (refFace.LinkedElementId != ElementId.InvalidElementId)
                {
                    RevitLinkInstance vinculo = Doc.GetElement(refFace.ElementId) as RevitLinkInstance;
                    Document docVinculo = vinculo?.GetLinkDocument();
                    if (docVinculo != null)
                        hospedeiro = docVinculo.GetElement(refFace.LinkedElementId);
                }
                else
                {
                    hospedeiro = Doc.GetElement(refFace.ElementId);
                }

                // A hit whose element cannot be obtained is treated the same as no hit, and counts
                // toward the uncovered totals.
                if (hospedeiro == null) return null;

                return new Alvo
                {
                    Face = refFace,
                    Hospedeiro = hospedeiro,
                    Ponto = new XYZ(x, y, zInicial + refCtx.Proximity)
                };
            }

            // Sem vista 3D: caminho antigo pela API pública.
            var candidatas = new List<FaceHospedeira>();
            foreach (Element elemento in elementos)
            {
                BoundingBoxXYZ caixa = elemento.get_BoundingBox(null);
                // Skips elements without a box and elements whose box bottom is at or below the
                // ray start height, mimicking an upward ray.
                if (caixa == null || caixa.Min.Z <= zInicial) continue;

                if (!cacheFaces.TryGetValue(elemento.Id, out List<FaceHospedeira> faces))
                {
                    faces = ColetarFacesInferiores(elemento);
                    cacheFaces[elemento.Id] = faces;
                }

                candidatas.AddRange(faces);
            }

            // a face mais baixa acima do ponto, como o raio acharia
            var pontoAproximado = new XYZ(x, y, zAproximado);
            Alvo maisProximo = null;
            foreach (FaceHospedeira candidata in candidatas)
            {
                IntersectionResult resultado = candidata.Face.Project(pontoAproximado);
                if (resultado == null) continue;
                // A strictly lower Z replaces the current best, so on ties the earlier candidate
                // is kept.
                if (maisProximo != null && resultado.XYZPoint.Z >= maisProximo.Ponto.Z) continue;

                maisProximo = new Alvo
                {
                    Face = candidata.Face.Reference,
                    Hospedeiro = candidata.Elemento,
                    Ponto = resultado.XYZPoint
                };
            }

            return maisProximo;
        }

        /// <summary>Coleta as faces planas com normal para baixo de um elemento.</summary>
        private static List<FaceHospedeira> ColetarFacesInferiores(Element elemento)
        {
            // ComputeReferences makes the faces carry references, which the fallback returns as
            // the placement face.
            var opcoes = new Options { ComputeReferences = true };
            GeometryElement geom = elemento.get_Geometry(opcoes);
            var faces = new List<FaceHospedeira>();
            if (geom == null) return faces;

            foreach (GeometryObject obj in geom)
            {
                // Only top-level solids are read, so geometry held in GeometryInstance objects is
                // skipped.
                if (obj is not Solid solid) continue;
                foreach (object objFace in solid.Faces)
                {
                    if (objFace is not PlanarFace planar) continue;
                    // Keeps faces whose normal Z is below -0.5, that is, pointing down within 60
                    // degrees of vertical. A flat underside (0,0,-1) is kept; a tilted face with Z
                    // -0.4 is dropped.
                    if (planar.FaceNormal.Z >= -0.5) continue;
                    faces.Add(new FaceHospedeira { Face = planar, Elemento = elemento });
                }
            }
            return faces;
        }

        /// <summary>
        /// Uma ou mais posições por ambiente. Com mais de uma, usa a grade mínima que cobre a
        /// quantidade pedida, pegando apenas os pontos que caem dentro do ambiente - em forma
        /// L podem sair menos que a quantidade pedida.
        /// </summary>
        private static List<Tuple<double, double>> GerarPontosDistribuidos(Room ambiente, BoundingBoxXYZ caixa, int quantidade)
        {
            // Example: a 6 by 3 box with quantity 4 gives ratio 2 and cols = ceil(sqrt(8)) = 3, so
            // lin = ceil(4/3) = 2. The steps are 2 and 1.5, which puts six cell centers on the
            // grid.
            double largura = caixa.Max.X - caixa.Min.X;
            double altura = caixa.Max.Y - caixa.Min.Y;
            // Guards against a zero-height box by treating it as square.
            double ratio = altura > 1e-6 ? largura / altura : 1.0;

            int cols = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(quantidade * ratio)));
            int lin = Math.Max(1, (int)Math.Ceiling(quantidade / (double)cols));

            double stepX = largura / cols;
            double stepY = altura / lin;

            var candidatas = new List<Tuple<double, double>>();
            for (int j = 0; j < lin; j++)
            {
                for (int c = 0; c < cols; c++)
                {
                    double px = caixa.Min.X + stepX * (c + 0.5);
                    double py = caixa.Min.Y + stepY * (j + 0.5);
                    // Cell centers are tested at the box bottom Z; cells outside the room outline
                    // are dropped.
                    if (ambiente.IsPointInRoom(new XYZ(px, py, caixa.Min.Z)))
                    {
                        candidatas.Add(Tuple.Create(px, py));
                    }
                }
            }

            // Take keeps row-major order, so surplus cells in later rows are discarded first.
            return candidatas.Take(quantidade).ToList();
        }

        /// <summary>
        /// Ponto no centro do ambiente, seguido dos pontos de uma grade 5x5 que caem dentro
        /// do ambiente, ordenados pela distância ao centro.
        /// </summary>
        private static List<Tuple<double, double>> PontosParaUmaLuminaria(Room ambiente, BoundingBoxXYZ caixa)
        {
            // The center is the room's location point, not the box center, and it is always tried
            // first.
            XYZ centro = ((LocationPoint)ambiente.Location).Point;

            var pontos = new List<Tuple<double, double>>
            {
                Tuple.Create(centro.X, centro.Y)
            };

            var extras = new List<Tuple<double, double>>();
            int linhas = 5, colunas = 5;
            for (int i = 0; i < linhas; i++)
            {
                for (int k = 0; k < colunas; k++)
                {
                    double x = caixa.Min.X + (caixa.Max.X - caixa.Min.X) * (k + 0.5) / colunas;
                    double y = caixa.Min.Y + (caixa.Max.Y - caixa.Min.Y) * (i + 0.5) / linhas;

                    if (ambiente.IsPointInRoom(new XYZ(x, y, caixa.Min.Z)))
                    {
                        extras.Add(Tuple.Create(x, y));
                    }
                }
            }

            // Squared distance is enough for ordering, so no square root is taken.
            pontos.AddRange(extras.OrderBy(p => (p.Item1 - centro.X) * (p.Item1 - centro.X) +
                                                (p.Item2 - centro.Y) * (p.Item2 - centro.Y)));
            return pontos;
        }

        /// <summary>
        /// Pairs a downward planar face with its owning element, so the fallback can return both
        /// the face and the host.
        /// </summary>
        private class FaceHospedeira
        {
            public PlanarFace Face;
            public Element Elemento;
        }

        /// <summary>Hospedeiro encontrado para a luminária.</summary>
        private class Alvo
        {
            // Referência da face hospedeira.
            public Reference Face;
            // Elemento dono da face.
            public Element Hospedeiro;
            // Ponto de inserção da luminária.
            public XYZ Ponto;
        }
    }
}
