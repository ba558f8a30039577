/*
 * Creates floor slabs on chosen levels, outlined by the outer faces of exterior walls the user
 * picks in a plan view. Before the pick, CalcularParedesExternas draws every wall cut by the view,
 * including walls from loaded links, onto an occupancy grid. It flood-fills the outside from a
 * grid corner and keeps only view walls with exactly one exposed side, storing each one's outward
 * normal. The picked walls are chained end to end by nearest endpoint, each centerline is offset
 * half its width toward that normal, and the offsets are trimmed at their corners into one
 * CurveLoop at elevation zero. The loop's area and plan center are compared with existing floors
 * on each level to skip duplicates, and the remaining levels each get a floor inside one
 * transaction.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using WelveVia.Infrastructure;
using WelveVia.Infrastructure.Templates;
using WelveVia.UI.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;

namespace WelveVia.Revit.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class SlabCommand : BaseCommand
    {
        /// <summary>
        /// Title shown on every alert this command raises.
        /// </summary>
        private const string Titulo = "Laje";

        /// <summary>
        /// Gap, in internal units (feet), between the end of one offset curve and the start of the
        /// next above which MontarCurveLoop inserts a straight connector.
        /// </summary>
        private static readonly double ToleranciaPes = UnitUtils.ConvertToInternalUnits(1.0, UnitTypeId.Centimeters);

        /// <summary>
        /// Relative area tolerance for duplicates. With a new area of 100, an existing 101.5
        /// differs by 0.015 and goes on to the center test; 103 differs by 0.03 and is not a
        /// duplicate.
        /// </summary>
        private const double ToleranciaAreaDuplicata = 0.02;
        /// <summary>
        /// Largest plan distance between bounding-box centers for an existing floor to count as the
        /// same slab.
        /// </summary>
        private static readonly double ToleranciaCentroDuplicataPes = UnitUtils.ConvertToInternalUnits(30.0, UnitTypeId.Centimeters);

        /// <summary>
        /// Largest endpoint gap allowed when chaining walls into a ring, both between neighbours
        /// and for the closing gap back to the first wall.
        /// </summary>
        private static readonly double ToleranciaAnelPes = UnitUtils.ConvertToInternalUnits(120.0, UnitTypeId.Centimeters);

        /// <summary>
        /// Gap that made the last ring attempt fail. Only the failure paths of OrdenarParedesEmAnel
        /// write it, and the error message adds the gap in cm only when it is above zero.
        /// </summary>
        private double _folgaDoAnelPes;

        /// <summary>
        /// Every handled outcome returns Succeeded, including cancelled picks and reported errors.
        /// Only an exception that reaches the outer catch returns Failed.
        /// </summary>
        protected override Result ExecuteCommand()
        {
            try
            {
                // === Tipos de laje ===
                var tiposPorNome = new Dictionary<string, ElementType>();
                // Types are keyed by name, so a later type with the same name replaces an earlier
                // one; types with a missing or empty name are skipped.
                foreach (var ft in new FilteredElementCollector(Doc).OfClass(typeof(FloorType)).OfType<FloorType>())
                {
                    var pNome = ft.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME);
                    var nome = pNome?.AsString();
                    if (!string.IsNullOrEmpty(nome))
                        tiposPorNome[nome] = ft;
                }
                // Nomes() supplies the names shown in the form, and Resolver turns the chosen name
                // back into a type.
                var catalogo = new CatalogoDeTipos(
                    Doc, UiApp.Application, tiposPorNome, "FloorType",
                    BuiltInCategory.OST_Floors, null, " - ");

                if (catalogo.Total == 0)
                {
                    Alerta(Titulo, "Nenhum tipo de laje encontrado no projeto.", "Erro");
                    return Result.Succeeded;
                }

                // === Níveis do projeto ===
                var niveis = new Dictionary<string, Level>();
                // Levels are keyed by name; a duplicate name keeps the last level found.
                foreach (var lvl in new FilteredElementCollector(Doc).OfClass(typeof(Level)).OfType<Level>())
                    niveis[lvl.Name] = lvl;
                if (niveis.Count == 0)
                {
                    Alerta(Titulo, "Nenhum nível encontrado no projeto.", "Erro");
                    return Result.Succeeded;
                }

                // Null means there is no plan view (already alerted) or the pick was cancelled; an
                // empty list means none of the picks produced usable wall geometry.
                var paredesSelecionadas = EscolherParedesExternas();
                if (paredesSelecionadas == null)
                    return Result.Succeeded;
                if (paredesSelecionadas.Count == 0)
                {
                    Alerta(Titulo, "Nenhuma parede externa selecionada.", "Aviso");
                    return Result.Succeeded;
                }

                // === Janela de parâmetros ===
                var form = new LajeForm(
                    niveis.Keys.OrderBy(n => n, StringComparer.Ordinal),
                    catalogo.Nomes());
                // Setting Revit's main window as owner keeps the dialog in front of it while it is
                // shown.
                new WindowInteropHelper(form).Owner = UiApp.MainWindowHandle;
                form.ShowDialog();
                if (!form.Confirmado)
                    return Result.Succeeded;

                // The form was filled from niveis.Keys, so every returned name is found in the
                // dictionary.
                var niveisAlvo = form.NiveisSelecionados.Select(n => niveis[n]).ToList();

                // === Resolve o tipo de laje ===
                var lajeTipo = catalogo.Resolver(form.TipoSelecionado, out var erroTipo) as FloorType;
                if (lajeTipo == null)
                {
                    Alerta(Titulo, "Não foi possível trazer o tipo de laje para o projeto: " + erroTipo, "Erro");
                    return Result.Succeeded;
                }

                // The offset is entered in cm and stored in internal units, then applied as the
                // height offset of every floor created.
                var deslocamentoPes = UnitUtils.ConvertToInternalUnits(form.DeslocamentoCm, UnitTypeId.Centimeters);

                // === Contorno pela face externa das paredes ===
                CurveLoop contorno;
                // Only ContornoInvalidoException is caught here; it wraps failures while
                // offsetting and trimming. A null result instead means the walls did not chain
                // into a ring.
                try
                {
                    contorno = ConstruirContornoDaLaje(paredesSelecionadas);
                }
                catch (ContornoInvalidoException)
                {
                    Alerta(Titulo,
                        "Não foi possível calcular o contorno da laje a partir das paredes selecionadas. Verifique se elas se conectam corretamente nos cantos.",
                        "Erro");
                    return Result.Succeeded;
                }

                // A null loop comes from OrdenarParedesEmAnel; the gap detail appears only when
                // that method recorded a gap.
                if (contorno == null)
                {
                    var detalheFolga = _folgaDoAnelPes > 0
                        ? "\n\n(folga de " +
                          UnitUtils.ConvertFromInternalUnits(_folgaDoAnelPes, UnitTypeId.Centimeters).ToString("F0") +
                          " cm entre duas paredes: falta selecionar alguma parede?)"
                        : "";
                    Alerta(Titulo,
                        "As paredes selecionadas não formam um contorno fechado." + detalheFolga,
                        "Aviso");
                    return Result.Succeeded;
                }

                // === Duplicata: já existe uma laje desse tamanho no mesmo lugar? ===
                AreaECentroDoContorno(contorno, out var areaNova, out var centroNovo);

                var niveisPraConcretar = new List<Level>();
                var niveisIgnorados = new List<string>();
                // Each level is checked separately, so a duplicate on one level does not stop
                // creation on the others.
                foreach (var nivel in niveisAlvo)
                {
                    if (LajeJaExisteNoNivel(nivel, areaNova, centroNovo))
                        niveisIgnorados.Add(nivel.Name);
                    else
                        niveisPraConcretar.Add(nivel);
                }

                if (niveisPraConcretar.Count == 0)
                {
                    Alerta(Titulo,
                        "Já existe uma laje nesse local nos níveis selecionados (" +
                        string.Join(", ", niveisIgnorados) + "). Nenhuma laje nova foi criada.",
                        "Aviso");
                    return Result.Succeeded;
                }

                // === Cria as lajes ===
                using (var t = new Transaction(Doc, "Criar laje"))
                {
                    t.Start();
                    try
                    {
                        foreach (var nivel in niveisPraConcretar)
                        {
                            // The loop was built at elevation zero; translating it by the level's
                            // elevation places it on that level's plane.
                            var contornoDoNivel = CurveLoop.CreateViaTransform(
                                contorno, Transform.CreateTranslation(new XYZ(0, 0, nivel.Elevation)));

                            var laje = Floor.Create(Doc, new List<CurveLoop> { contornoDoNivel }, lajeTipo.Id, nivel.Id);
                            // If the floor has no such parameter, the floor keeps its default
                            // offset and the entered value is ignored.
                            var p = laje.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
                            if (p != null)
                                p.Set(deslocamentoPes);
                        }

                        t.Commit();
                    }
                    catch (Exception)
                    {
                        if (t.HasStarted())
                            t.RollBack();

                        Alerta(Titulo,
                            "O Revit não conseguiu criar a laje com o contorno calculado. Verifique se as paredes selecionadas formam um polígono simples, sem sobreposições.",
                            "Erro");
                        return Result.Succeeded;
                    }
                }

                // Singular or plural text, followed by the list of skipped levels when there is
                // one.
                var resumo = niveisPraConcretar.Count == 1
                    ? "Laje criada com sucesso."
                    : niveisPraConcretar.Count + " lajes criadas com sucesso.";
                if (niveisIgnorados.Count > 0)
                    resumo += "\n\nJá existia uma laje nesse local nos níveis: " +
                              string.Join(", ", niveisIgnorados) + ". Pulado(s) para não duplicar.";

                Alerta(Titulo, resumo, "Resumo");
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                Alerta(Titulo, "Erro no plugin Laje:\n\n" + ex, "Erro");
                return Result.Failed;
            }
        }

        // =====================================================================
        // Seleção das paredes externas
        // =====================================================================

        private List<ParedeLaje> EscolherParedesExternas()
        {
            // A plan view is required because the view range's cut plane decides which linked
            // walls count as obstacles.
            if (!(Doc.ActiveView is ViewPlan vista))
            {
                Alerta(Titulo, "Abra uma planta de piso para selecionar as paredes externas.", "Aviso");
                return null;
            }

            // Computed before the prompt so the selection filter can refuse walls that are not in
            // the exterior map.
            var externas = CalcularParedesExternas(vista);

            Alerta(Titulo, "Selecione as paredes externas da edificação.", "Aviso");

            IList<Reference> sel;
            try
            {
                sel = UiDoc.Selection.PickObjects(
                    ObjectType.Element,
                    new FiltroParedesExternas(externas),
                    "Selecione as paredes externas da edificação");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Pressing Esc during the pick returns null without an alert.
                return null;
            }

            var paredes = new List<ParedeLaje>();

            foreach (var r in sel)
            {
                var e = Doc.GetElement(r.ElementId) as Wall;
                if (e == null) continue;
                // Geometry is rebuilt from the host wall; walls with unbound curves or a vertical
                // orientation give null and are dropped.
                var parede = CriarParedeLaje(e, null);
                if (parede == null)
                    continue;

                // Replaces Wall.Orientation with the normal found from the grid, which
                // DeslocarReta and DeslocarArco use to choose the offset side. The filter admitted
                // only keys of externas, so the lookup finds the wall.
                parede.Orientacao = externas[e.Id];
                paredes.Add(parede);
            }

            return paredes;
        }

        /// <summary>
        /// Absolute cut-plane elevation: the elevation of the level the cut plane refers to (or the
        /// view's GenLevel, or zero) plus the cut offset. A level at 10 with an offset of 4 gives
        /// 14.
        /// </summary>
        private static double CotaDoPlanoDeCorte(ViewPlan vista)
        {
            var faixa = vista.GetViewRange();
            var nivelBase = vista.Document.GetElement(faixa.GetLevelId(PlanViewPlane.CutPlane)) as Level ?? vista.GenLevel;
            return (nivelBase?.Elevation ?? 0) + faixa.GetOffset(PlanViewPlane.CutPlane);
        }

        /// <summary>
        /// Linked walls get the link's total transform applied first, so their curve and
        /// orientation are in host coordinates.
        /// </summary>
        private static ParedeLaje CriarParedeLaje(Wall parede, RevitLinkInstance vinculo)
        {
            var lc = parede.Location as LocationCurve;
            var curva = lc?.Curve;
            if (curva == null || !curva.IsBound)
                return null;

            var orientacao = parede.Orientation;

            if (vinculo != null)
            {
                var transformacao = vinculo.GetTotalTransform();
                curva = curva.CreateTransformed(transformacao);
                orientacao = transformacao.OfVector(orientacao);
            }

            // Leva a curva para a cota zero.
            curva = curva.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, -curva.GetEndPoint(0).Z)));

            // Z is dropped before normalizing; a near-zero horizontal length returns null instead
            // of normalizing a zero vector.
            orientacao = new XYZ(orientacao.X, orientacao.Y, 0);
            if (orientacao.GetLength() < 1e-9)
                return null;

            return new ParedeLaje
            {
                Parede = parede,
                Curva = curva,
                Largura = parede.Width,
                Orientacao = orientacao.Normalize(),
                Vinculo = vinculo,
            };
        }

        // =====================================================================
        // Detecção das paredes externas por grade de ocupação
        // =====================================================================

        private Dictionary<ElementId, XYZ> CalcularParedesExternas(ViewPlan vista)
        {
            // Finds exterior walls in plan: every wall is drawn as a thick band on a boolean grid,
            // the outside is flood-filled from the grid's corner, and each view wall is probed on
            // both sides to see which side reaches filled cells.
            var cotaDeCorte = CotaDoPlanoDeCorte(vista);
            var paredesDaVista = new List<ParedeLaje>();
            var todasAsParedes = new List<ParedeLaje>();

            // Host walls in the view are both obstacles on the grid and candidates for the result.
            foreach (var parede in new FilteredElementCollector(Doc, vista.Id).OfClass(typeof(Wall)).OfType<Wall>())
            {
                var pl = CriarParedeLaje(parede, null);
                if (pl != null)
                {
                    paredesDaVista.Add(pl);
                    todasAsParedes.Add(pl);
                }
            }

            // Paredes de vínculos que o plano de corte atravessa
            foreach (var vinculo in new FilteredElementCollector(Doc).OfClass(typeof(RevitLinkInstance)).OfType<RevitLinkInstance>())
            {
                var docVinculo = vinculo.GetLinkDocument();
                if (docVinculo == null)
                    continue;

                var transformacao = vinculo.GetTotalTransform();
                // Linked walls are added only to todasAsParedes, so they block the fill but are
                // never returned as exterior.
                foreach (var parede in new FilteredElementCollector(docVinculo).OfClass(typeof(Wall)).WhereElementIsNotElementType().OfType<Wall>())
                {
                    var caixa = parede.get_BoundingBox(null);
                    if (caixa == null)
                        continue;

                    // Bounding-box corners are transformed separately, and the transformed Z range
                    // can be inverted, hence Min and Max.
                    var zMin = transformacao.OfPoint(caixa.Min).Z;
                    var zMax = transformacao.OfPoint(caixa.Max).Z;
                    if (cotaDeCorte < Math.Min(zMin, zMax) || cotaDeCorte > Math.Max(zMin, zMax))
                        continue;

                    var pl = CriarParedeLaje(parede, vinculo);
                    if (pl != null)
                        todasAsParedes.Add(pl);
                }
            }

            var externas = new Dictionary<ElementId, XYZ>();
            if (todasAsParedes.Count == 0)
                return externas;

            // Extents come from tessellated points, so arcs contribute their bulge rather than
            // only their endpoints.
            double xmin = double.MaxValue, ymin = double.MaxValue;
            double xmax = double.MinValue, ymax = double.MinValue;
            double larguraMaxima = 0;
            foreach (var pl in todasAsParedes)
            {
                foreach (var ponto in pl.Curva.Tessellate())
                {
                    xmin = Math.Min(xmin, ponto.X);
                    xmax = Math.Max(xmax, ponto.X);
                    ymin = Math.Min(ymin, ponto.Y);
                    ymax = Math.Max(ymax, ponto.Y);
                }
                larguraMaxima = Math.Max(larguraMaxima, pl.Largura);
            }

            // Pads the extents by 6.5 plus the widest wall, leaving free cells around the drawing
            // so the fill, which starts at cell 0, has a path around the outside.
            var margem = 6.5 + larguraMaxima;
            xmin -= margem;
            ymin -= margem;
            xmax += margem;
            ymax += margem;

            // The cell size grows by 1.5 until the grid has at most 4e6 cells. For a 1000 by 1000
            // extent: 0.328 gives about 9.3e6 cells, 0.492 gives about 4.13e6, and 0.738 gives
            // about 1.84e6, where the loop stops.
            var celula = 0.328;
            while ((xmax - xmin) / celula * ((ymax - ymin) / celula) > 4e6)
                celula *= 1.5;

            // The +1 keeps the cell under the maximum coordinate inside the grid.
            var nx = (int)Math.Ceiling((xmax - xmin) / celula) + 1;
            var ny = (int)Math.Ceiling((ymax - ymin) / celula) + 1;
            // Each band is widened by this amount beyond half the wall width, so small gaps
            // between neighbouring walls stay blocked and the fill does not leak inside.
            var engrossamento = 0.328;

            var ocupada = new bool[nx * ny];
            // Each tessellated segment is marked with radius half width plus the thickening.
            foreach (var pl in todasAsParedes)
            {
                var pontos = pl.Curva.Tessellate();
                var raio = pl.Largura / 2.0 + engrossamento;
                for (int i = 0; i < pontos.Count - 1; i++)
                    MarcarSegmento(ocupada, nx, ny, xmin, ymin, celula, pontos[i], pontos[i + 1], raio);
            }

            // Preenche o lado de fora a partir do canto da grade
            var fora = new bool[nx * ny];
            // Breadth-first fill over 4-neighbours: a cell is outside when it can be reached from
            // cell 0 without crossing an occupied cell, and enclosed rooms stay false.
            var fila = new Queue<int>();
            fora[0] = true;
            fila.Enqueue(0);
            var passos = new[] { new[] { 1, 0 }, new[] { -1, 0 }, new[] { 0, 1 }, new[] { 0, -1 } };
            while (fila.Count > 0)
            {
                var atual = fila.Dequeue();
                // Index layout is y * nx + x, matching MarcarSegmento and LadoExposto.
                var cx = atual % nx;
                var cy = atual / nx;
                foreach (var passo in passos)
                {
                    var vx = cx + passo[0];
                    var vy = cy + passo[1];
                    if (vx < 0 || vx >= nx || vy < 0 || vy >= ny)
                        continue;

                    var vizinha = vy * nx + vx;
                    if (!fora[vizinha] && !ocupada[vizinha])
                    {
                        fora[vizinha] = true;
                        fila.Enqueue(vizinha);
                    }
                }
            }

            // Seven normalized parameters between 0.15 and 0.85 keep the probes away from the wall
            // ends, where neighbouring walls overlap the band.
            var amostras = new[] { 0.15, 0.3, 0.45, 0.6, 0.75, 0.85, 0.5 };
            foreach (var pl in paredesDaVista)
            {
                // Per-side counts of definite probe results; an undefined result (-1) is ignored.
                int foraPositivo = 0, dentroPositivo = 0;
                int foraNegativo = 0, dentroNegativo = 0;

                foreach (var parametro in amostras)
                {
                    var ponto = pl.Curva.Evaluate(parametro, true);
                    var tangente = pl.Curva.ComputeDerivatives(parametro, true).BasisX;
                    // Left-hand normal of the tangent in plan; its negation probes the other side.
                    var normal = new XYZ(-tangente.Y, tangente.X, 0).Normalize();

                    var ladoPositivo = LadoExposto(ocupada, fora, nx, ny, xmin, ymin, celula, ponto, normal, pl.Largura, engrossamento);
                    if (ladoPositivo == 1)
                        foraPositivo++;
                    else if (ladoPositivo == 0)
                        dentroPositivo++;

                    var ladoNegativo = LadoExposto(ocupada, fora, nx, ny, xmin, ymin, celula, ponto, normal.Negate(), pl.Largura, engrossamento);
                    if (ladoNegativo == 1)
                        foraNegativo++;
                    else if (ladoNegativo == 0)
                        dentroNegativo++;
                }

                // A side is exposed when at least one probe was definite and outside results are
                // no fewer than inside results, so 3 outside and 3 inside counts as exposed.
                var positivoExposto = foraPositivo + dentroPositivo > 0 && foraPositivo >= dentroPositivo;
                var negativoExposto = foraNegativo + dentroNegativo > 0 && foraNegativo >= dentroNegativo;
                // Only a wall with exactly one exposed side is exterior; freestanding walls (both
                // sides exposed) and interior walls (neither side) are left out.
                if (positivoExposto != negativoExposto)
                {
                    // The stored normal is taken at the midpoint and turned toward the exposed
                    // side.
                    var tangenteMeio = pl.Curva.ComputeDerivatives(0.5, true).BasisX;
                    var normalMeio = new XYZ(-tangenteMeio.Y, tangenteMeio.X, 0).Normalize();
                    externas[pl.Parede.Id] = positivoExposto ? normalMeio : normalMeio.Negate();
                }
            }

            return externas;
        }

        private static void MarcarSegmento(bool[] ocupada, int nx, int ny, double xmin, double ymin, double celula, XYZ a, XYZ b, double raio)
        {
            // Only the cells inside the segment's box, widened by raio and clamped to the grid,
            // are tested.
            var colIni = Math.Max(0, (int)Math.Floor((Math.Min(a.X, b.X) - raio - xmin) / celula));
            var colFim = Math.Min(nx - 1, (int)Math.Floor((Math.Max(a.X, b.X) + raio - xmin) / celula));
            var linIni = Math.Max(0, (int)Math.Floor((Math.Min(a.Y, b.Y) - raio - ymin) / celula));
            var linFim = Math.Min(ny - 1, (int)Math.Floor((Math.Max(a.Y, b.Y) + raio - ymin) / celula));

            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            var comprimento2 = dx * dx + dy * dy;

            for (int lin = linIni; lin <= linFim; lin++)
            {
                for (int col = colIni; col <= colFim; col++)
                {
                    var px = xmin + (col + 0.5) * celula;
                    var py = ymin + (lin + 0.5) * celula;
                    // The projection parameter, clamped to [0,1], gives the nearest point on the
                    // segment to the cell center; a zero-length segment uses point a.
                    var t = comprimento2 < 1e-12 ? 0.0 : ((px - a.X) * dx + (py - a.Y) * dy) / comprimento2;
                    t = Math.Max(0.0, Math.Min(1.0, t));
                    var ex = a.X + dx * t - px;
                    var ey = a.Y + dy * t - py;
                    // A cell is marked when its center lies within raio of the segment, giving a
                    // band with rounded ends.
                    if (ex * ex + ey * ey <= raio * raio)
                        ocupada[lin * nx + col] = true;
                }
            }
        }

        // 1 = lado de fora, 0 = lado de dentro, -1 = indefinido
        private static int LadoExposto(bool[] ocupada, bool[] fora, int nx, int ny, double xmin, double ymin, double celula, XYZ ponto, XYZ normal, double largura, double engrossamento)
        {
            // Probing starts just past the wall's own band and steps one cell at a time over a
            // further 0.5. With width 0.5 and cell 0.328 it starts at 1.07 and probes 1.07 and
            // 1.398; 1.726 is past the limit of 1.57.
            var distancia = largura / 2.0 + engrossamento + 1.5 * celula;
            var limite = distancia + 0.5;
            for (; distancia <= limite; distancia += celula)
            {
                var col = (int)Math.Floor((ponto.X + normal.X * distancia - xmin) / celula);
                var lin = (int)Math.Floor((ponto.Y + normal.Y * distancia - ymin) / celula);
                // A probe that leaves the grid counts as outside.
                if (col < 0 || col >= nx || lin < 0 || lin >= ny)
                    return 1;

                var indice = lin * nx + col;
                // The first free cell decides the side; occupied cells, such as a neighbouring
                // wall's band, are stepped over.
                if (!ocupada[indice])
                    return fora[indice] ? 1 : 0;
            }

            // Every probe landed on occupied cells, so the side is undefined.
            return -1;
        }

        // =====================================================================
        // Contorno da laje
        // =====================================================================

        private List<KeyValuePair<ParedeLaje, Curve>> OrdenarParedesEmAnel(List<ParedeLaje> paredes)
        {
            // Fewer than three walls cannot close a ring; the gap field is left as it was.
            if (paredes.Count < 3)
                return null;

            var restantes = new List<ParedeLaje>(paredes);
            // The chain starts from the first picked wall in its own direction and greedily
            // appends the nearest remaining wall.
            var primeira = restantes[0];
            restantes.RemoveAt(0);

            var curvaInicial = primeira.Curva;
            var inicio = curvaInicial.GetEndPoint(0);
            var fim = curvaInicial.GetEndPoint(1);
            var anel = new List<KeyValuePair<ParedeLaje, Curve>>
            {
                new KeyValuePair<ParedeLaje, Curve>(primeira, curvaInicial)
            };

            while (restantes.Count > 0)
            {
                ParedeLaje melhor = null;
                Curve melhorCurva = null;
                double? menorDistancia = null;

                foreach (var candidata in restantes)
                {
                    var curva = candidata.Curva;
                    var d0 = fim.DistanceTo(curva.GetEndPoint(0));
                    var d1 = fim.DistanceTo(curva.GetEndPoint(1));
                    // The nearer endpoint decides whether the candidate is reversed, so every
                    // curve in the ring runs from its start to its end.
                    var distancia = d0 <= d1 ? d0 : d1;
                    var orientada = d0 <= d1 ? curva : curva.CreateReversed();
                    // The strict comparison keeps the first candidate when distances tie.
                    if (!menorDistancia.HasValue || distancia < menorDistancia.Value)
                    {
                        melhor = candidata;
                        melhorCurva = orientada;
                        menorDistancia = distancia;
                    }
                }

                // Even the nearest wall is farther than ToleranciaAnelPes, so the gap is recorded
                // and the ring fails.
                if (melhor == null || menorDistancia.Value > ToleranciaAnelPes)
                {
                    _folgaDoAnelPes = menorDistancia.GetValueOrDefault();
                    return null;
                }

                anel.Add(new KeyValuePair<ParedeLaje, Curve>(melhor, melhorCurva));
                restantes.Remove(melhor);
                // The chain advances to the end of the oriented curve.
                fim = melhorCurva.GetEndPoint(1);
            }

            // The last wall must end near the first wall's start to close the ring.
            if (fim.DistanceTo(inicio) > ToleranciaAnelPes)
            {
                _folgaDoAnelPes = fim.DistanceTo(inicio);
                return null;
            }

            return anel;
        }

        private static Curve DeslocarReta(ParedeLaje parede, Line curva, double distancia)
        {
            // Shifts the line by distancia along its left normal, then rebuilds it on the other
            // side if the midpoint moved against Orientacao, so it ends on the side the
            // orientation points to.
            var direcao = curva.Direction;
            var normal = new XYZ(-direcao.Y, direcao.X, 0).Normalize();
            var p0 = curva.GetEndPoint(0);
            var p1 = curva.GetEndPoint(1);
            var deslocada = Line.CreateBound(p0 + normal * distancia, p1 + normal * distancia);
            var meio = curva.Evaluate(0.5, true);
            if ((deslocada.Evaluate(0.5, true) - meio).Normalize().DotProduct(parede.Orientacao) < 0)
                deslocada = Line.CreateBound(p0 - normal * distancia, p1 - normal * distancia);
            return deslocada;
        }

        private static Curve DeslocarArco(ParedeLaje parede, Arc curva, double distancia)
        {
            var centro = curva.Center;
            // The radius grows when the orientation points away from the center at the arc's
            // midpoint and shrinks otherwise; center, parameters and axes are kept.
            var raio = (curva.Evaluate(0.5, true) - centro).Normalize().DotProduct(parede.Orientacao) >= 0
                ? curva.Radius + distancia
                : curva.Radius - distancia;
            return Arc.Create(centro, raio, curva.GetEndParameter(0), curva.GetEndParameter(1), curva.XDirection, curva.YDirection);
        }

        private static Curve DeslocarParaFaceExterna(ParedeLaje parede, Curve curva)
        {
            // Half the width moves the centerline to the outer face; curve types other than arcs
            // and lines throw.
            var meiaLargura = parede.Largura / 2.0;
            if (curva is Arc arco)
                return DeslocarArco(parede, arco, meiaLargura);
            if (!(curva is Line reta))
                throw new ContornoInvalidoException("tipo de curva não suportado");
            return DeslocarReta(parede, reta, meiaLargura);
        }

        private static XYZ IntersecaoDeRetas(Curve a, Curve b)
        {
            // Plan intersection of the two infinite lines, or null when either is not a line or
            // the lines are parallel (cross product below 1e-9). A from (0,0) along (1,0) and B
            // from (5,-3) along (0,1) give t = 5, so the corner is (5,0).
            var retaA = a as Line;
            var retaB = b as Line;
            if (retaA == null || retaB == null)
                return null;

            var pa = retaA.GetEndPoint(0);
            var da = retaA.Direction;
            var pb = retaB.GetEndPoint(0);
            var db = retaB.Direction;
            var denominador = da.X * db.Y - da.Y * db.X;
            if (Math.Abs(denominador) < 1e-9)
                return null;

            var dx = pb.X - pa.X;
            var dy = pb.Y - pa.Y;
            var t = (dx * db.Y - dy * db.X) / denominador;
            // The corner keeps the Z of line A's start point.
            return new XYZ(pa.X + da.X * t, pa.Y + da.Y * t, pa.Z);
        }

        private CurveLoop MontarCurveLoop(List<Curve> deslocadas)
        {
            var n = deslocadas.Count;
            var curvas = new List<Curve>(deslocadas);

            // Each corner trims the current curve's end and the next curve's start. Because curve
            // i+1 is rewritten before it is visited, it keeps its trimmed start; the last pass
            // rewrites curve 0's start while keeping its already trimmed end.
            for (int i = 0; i < n; i++)
            {
                var atual = curvas[i];
                var proxima = curvas[(i + 1) % n];
                var canto = IntersecaoDeRetas(atual, proxima);
                // With no corner (an arc is involved or the lines are parallel) both curves stay
                // as they were, and the gap is handled below.
                if (canto != null)
                {
                    curvas[i] = Line.CreateBound(atual.GetEndPoint(0), canto);
                    curvas[(i + 1) % n] = Line.CreateBound(canto, proxima.GetEndPoint(1));
                }
            }

            // Gaps wider than ToleranciaPes get a straight connector; closer ends are appended as
            // they are.
            var contorno = new CurveLoop();
            for (int i = 0; i < n; i++)
            {
                var atual = curvas[i];
                var proxima = curvas[(i + 1) % n];
                contorno.Append(atual);
                var fim = atual.GetEndPoint(1);
                var inicio = proxima.GetEndPoint(0);
                if (fim.DistanceTo(inicio) > ToleranciaPes)
                    contorno.Append(Line.CreateBound(fim, inicio));
            }

            return contorno;
        }

        private CurveLoop ConstruirContornoDaLaje(List<ParedeLaje> paredes)
        {
            // A null ring is passed on as null; any exception while offsetting or trimming,
            // including Revit geometry errors, is rethrown as ContornoInvalidoException with the
            // same message.
            var anel = OrdenarParedesEmAnel(paredes);
            if (anel == null)
                return null;

            try
            {
                // The key supplies the wall's width and orientation, the value the curve oriented
                // along the ring.
                var deslocadas = anel.Select(par => DeslocarParaFaceExterna(par.Key, par.Value)).ToList();
                return MontarCurveLoop(deslocadas);
            }
            catch (Exception ex)
            {
                throw new ContornoInvalidoException(ex.Message);
            }
        }

        private static void AreaECentroDoContorno(CurveLoop contorno, out double area, out XYZ centro)
        {
            // Shoelace formula over each curve's start point, so arcs contribute only their start
            // point. The square (0,0), (10,0), (10,10), (0,10) sums 0 + 100 + 100 + 0 = 200,
            // giving an area of 100.
            var pontos = contorno.Select(c => c.GetEndPoint(0)).ToList();
            var n = pontos.Count;
            double soma = 0;
            for (int i = 0; i < n; i++)
            {
                var x0 = pontos[i].X;
                var y0 = pontos[i].Y;
                var x1 = pontos[(i + 1) % n].X;
                var y1 = pontos[(i + 1) % n].Y;
                var cruz = x0 * y1 - x1 * y0;
                soma += cruz;
            }

            area = Math.Abs(soma) / 2.0;
            // A degenerate loop uses its first point as the center.
            if (area < 1e-9)
            {
                centro = pontos[0];
                return;
            }

            // centro da caixa envolvente em planta, como o da laje existente com que é comparado
            var todos = contorno.SelectMany(c => c.Tessellate()).ToList();
            centro = new XYZ((todos.Min(p => p.X) + todos.Max(p => p.X)) / 2.0, (todos.Min(p => p.Y) + todos.Max(p => p.Y)) / 2.0, 0);
        }

        private bool LajeJaExisteNoNivel(Level nivel, double areaNova, XYZ centroNovo)
        {
            // Scans every floor in the document on each call, once per target level.
            foreach (var laje in new FilteredElementCollector(Doc).OfCategory(BuiltInCategory.OST_Floors).WhereElementIsNotElementType())
            {
                if (laje.LevelId != nivel.Id)
                    continue;

                // The area filter runs only when the new area is positive and the existing floor
                // has a positive computed area; otherwise the center test alone decides.
                if (areaNova > 0)
                {
                    var pArea = laje.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
                    if (pArea != null)
                    {
                        var areaExistente = pArea.AsDouble();
                        if (areaExistente > 0 && Math.Abs(areaExistente - areaNova) / areaNova > ToleranciaAreaDuplicata)
                            continue;
                    }
                }

                // Floors without a bounding box are skipped.
                var caixa = laje.get_BoundingBox(null);
                if (caixa == null)
                    continue;

                // Only plan X and Y are compared; the existing floor's height plays no part.
                var dx = (caixa.Min.X + caixa.Max.X) / 2.0 - centroNovo.X;
                var dy = (caixa.Min.Y + caixa.Max.Y) / 2.0 - centroNovo.Y;
                if (Math.Sqrt(dx * dx + dy * dy) <= ToleranciaCentroDuplicataPes)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Wall record in plan: Curva is flattened and in host coordinates, Orientacao is a
        /// horizontal unit vector, and Vinculo is null for host walls.
        /// </summary>
        private class ParedeLaje
        {
            public Wall Parede;
            public Curve Curva;
            public double Largura;
            public XYZ Orientacao;
            public RevitLinkInstance Vinculo;
        }

        /// <summary>
        /// Signals a contour that could not be built; ExecuteCommand catches it separately from
        /// other exceptions.
        /// </summary>
        private class ContornoInvalidoException : Exception
        {
            public ContornoInvalidoException(string mensagem) : base(mensagem)
            {
            }
        }

        /// <summary>
        /// Pick filter that admits only walls present in the exterior map.
        /// </summary>
        private class FiltroParedesExternas : ISelectionFilter
        {
            private readonly Dictionary<ElementId, XYZ> _externas;

            public FiltroParedesExternas(Dictionary<ElementId, XYZ> externas)
            {
                _externas = externas;
            }

            public bool AllowElement(Element elem)
            {
                // Any element that is not a wall, or a wall without a key in the map, is refused.
                return elem is Wall && _externas.ContainsKey(elem.Id);
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                // Picks at reference level are refused; only whole elements can be chosen.
                return false;
            }
        }
    }
}
