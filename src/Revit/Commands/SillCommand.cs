/*
 * Creates one floor slab (a sill) under each door the user picks, sized to the door width along
 * the wall axis and to the span of the wall faces across the opening. The flow is door dialog, a
 * name-to-type map of the project's floor types, a catalog for choosing a type, and a floor dialog
 * whose default thickness is the average wall thickness in cm. A single transaction then builds an
 * outline per door, creates the floor at the door's level, sets the offset, optionally slopes the
 * front edge, and joins the floor to the opening walls. `Doc` and `UiApp` are inherited members
 * used throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using WelveVia.Infrastructure.Templates;
using WelveVia.UI.Forms;
using System.Windows.Interop;

namespace WelveVia.Revit.Commands;

// Cria soleiras a partir da porta: um piso (soleira) sob o vão de cada porta selecionada. A soleira
// repete a LARGURA da porta e sai alinhada ao eixo da parede que a hospeda; a profundidade vem das
// faces das paredes do vão (ou, sem elas, da espessura da parede). O piso é criado no nível da porta,
// com o Offset informado; com o desnível marcado, a borda da frente da soleira desce pelo desnível.
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class SillCommand : BaseCommand
{
    private const string Titulo = "Soleira";
    /// <summary>
    /// Revit lengths are in feet: divide cm by this to get feet, multiply feet by it to get cm.
    /// </summary>
    private const double PesParaCm = 30.48;                 // 1 pé ≈ 30,48 cm
    /// <summary>
    /// Equals 15 / 30.48, so the fallback is 15 cm in feet.
    /// </summary>
    private const double EspessuraParedePadraoPes = 0.4921259842519685;  // padrão quando não há espessura (15 cm)

    /// <summary>
    /// Cancellations and expected problems show an alert and still return Succeeded without
    /// changing the model; only an exception that escapes returns Failed.
    /// </summary>
    protected override Result ExecuteCommand()
    {
        try
        {
            // `OfType<FamilyInstance>` keeps only door instances that are family instances, since
            // the rest of the command needs `Symbol`, `Host` and `Location`.
            var portas = new FilteredElementCollector(Doc)
                .OfCategory(BuiltInCategory.OST_Doors)
                .WhereElementIsNotElementType()
                .OfType<FamilyInstance>()
                .ToList();

            if (portas.Count == 0)
            {
                Alerta(Titulo, "Nenhuma porta encontrada no projeto.", "Erro");
                return Result.Succeeded;
            }

            // Each door is shown with the label from `RotuloDaPorta`; the form returns the chosen
            // subset in `PortasSelecionadas`.
            var formPortas = new SoleiraPortasForm(portas.Select(p => new KeyValuePair<FamilyInstance, string>(p, RotuloDaPorta(p))));
            new WindowInteropHelper(formPortas).Owner = UiApp.MainWindowHandle;
            formPortas.ShowDialog();
            if (!formPortas.Confirmado) { Alerta(Titulo, "Nenhuma porta selecionada. Operação cancelada.", "Aviso"); return Result.Succeeded; }
            List<FamilyInstance> portasSelecionadas = formPortas.PortasSelecionadas;

            // Keyed by type name: a later type with the same name replaces the earlier one, and
            // types with a null or empty name are left out.
            Dictionary<string, ElementType> tiposDoProjeto = new Dictionary<string, ElementType>();   // nome → tipo
            foreach (FloorType t in new FilteredElementCollector(Doc).OfClass(typeof(FloorType)).OfType<FloorType>())
            {
                Parameter pNome = t.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM);
                string nm = pNome is not null ? pNome.AsString() : null;
                if (!string.IsNullOrEmpty(nm)) tiposDoProjeto[nm] = t;
            }

            CatalogoDeTipos catalogo = new CatalogoDeTipos(Doc, UiApp.Application, tiposDoProjeto, "FloorType",
                BuiltInCategory.OST_Floors, null, " - ");
            // The dialog offers `catalogo.Nomes()` and the chosen name is later turned into a type
            // by `Resolver`, so an empty catalog ends the command here.
            if (catalogo.Total == 0) { Alerta(Titulo, "Nenhum tipo de piso disponível no projeto.", "Erro"); return Result.Succeeded; }

            // This pre-pass calls `ParedesDoVao` only to get each door's main wall; for example,
            // walls of 0.5 ft and 0.6 ft give 15.24 and 18.288 cm, averaging 16.764 cm; with no
            // wall found the default is null.
            List<double> espessuras = new List<double>();
            foreach (FamilyInstance porta in portasSelecionadas)
            {
                Wall parede;
                ParedesDoVao(porta, out parede);
                if (parede is not null) espessuras.Add(EspessuraDaParede(parede) * PesParaCm);
            }
            double? espessuraInicial = espessuras.Count > 0 ? espessuras.Average() : null;

            // The callback gives the dialog the compound-structure width (feet) of a named type,
            // or null when the name is not in the project map or the type has no compound
            // structure.
            SoleiraPisoForm formPiso = new SoleiraPisoForm(catalogo.Nomes(), nome =>
            {
                ElementType t;
                FloorType tipo = tiposDoProjeto.TryGetValue(nome, out t) ? t as FloorType : null;
                CompoundStructure cs = tipo is not null ? tipo.GetCompoundStructure() : null;
                return cs is not null ? cs.GetWidth() : null;
            }, espessuraInicial);
            new WindowInteropHelper(formPiso).Owner = UiApp.MainWindowHandle;
            formPiso.ShowDialog();
            if (!formPiso.Confirmado) { Alerta(Titulo, "Nenhum tipo de piso selecionado. Operação cancelada.", "Aviso"); return Result.Succeeded; }

            // The `as FloorType` cast means a resolved element that is not a floor type is
            // reported as a failure, just like a failed resolve.
            FloorType tipoPiso = catalogo.Resolver(formPiso.TipoSelecionado, out string erroTipo) as FloorType;
            if (tipoPiso is null)
            {
                Alerta(Titulo, "Não foi possível trazer o tipo de piso para o projeto: " + erroTipo, "Erro");
                return Result.Succeeded;
            }

            // Dialog values are in cm; for example, a 2 cm offset becomes about 0.0656 ft.
            double offsetPes = formPiso.OffsetCm / PesParaCm;
            bool aplicarDesnivel = formPiso.AplicarDesnivel;
            double desnivelTotalPes = formPiso.DesnivelCm / PesParaCm;
            // `criadas` counts floors created; `achatadas` counts those whose shape edit threw and
            // stayed flat.
            int criadas = 0, achatadas = 0;

            // All sills share one transaction, so an exception that is not swallowed per door
            // rolls back every sill in the batch and is rethrown to the outer handler.
            using (Transaction tx = new Transaction(Doc, "Criar soleiras"))
            {
                tx.Start();
                try
                {
                    foreach (FamilyInstance porta in portasSelecionadas)
                    {
                        Wall parede;
                        List<Wall> paredesVao = ParedesDoVao(porta, out parede);
                        // A door without a wall, width, level or outline is skipped silently and
                        // not counted, so the summary can report fewer sills than were selected.
                        if (parede is null) continue;
                        double espessura = EspessuraDaParede(parede);          // pés

                        double? larguraPortaPes = LarguraDaPorta(porta);
                        if (larguraPortaPes is null) continue;
                        Level nivelPorta = Doc.GetElement(porta.LevelId) as Level;
                        if (nivelPorta is null) continue;
                        CurveLoop contorno = ConstruirContornoDaSoleira(porta, parede, paredesVao, larguraPortaPes.Value, espessura, nivelPorta.Elevation);
                        if (contorno is null) continue;

                        // The outline is drawn at the level elevation, and the height above the
                        // level comes only from the offset parameter set next.
                        Floor piso = Floor.Create(Doc, new List<CurveLoop> { contorno }, tipoPiso.Id, porta.LevelId);
                        Parameter pOffset = piso.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
                        if (pOffset is not null && !pOffset.IsReadOnly) pOffset.Set(offsetPes);              // acima do nível
                        // Regeneration is manual, so the document is regenerated here; the vertex
                        // heights read below then already include the offset.
                        Doc.Regenerate();

                        if (aplicarDesnivel)
                        {
                            // o tipo de piso precisa aceitar forma editável: com tipo rígido a forma
                            // volta plana e isso é contado num aviso.
                            try
                            {
                                SlabShapeEditor editor = ObterEditorDeForma(piso);
                                // Enabling shape editing needs a regeneration before its vertices
                                // can be read.
                                if (!editor.IsEnabled) { editor.Enable(); Doc.Regenerate(); }
                                XYZ pontoPorta = ((LocationPoint)porta.Location).Point;
                                XYZ normalParede = porta.FacingOrientation.Normalize();

                                // The vertices are copied to a list first, so the loop does not
                                // enumerate the live collection while changing it.
                                foreach (SlabShapeVertex v in editor.SlabShapeVertices.Cast<SlabShapeVertex>().ToList())
                                {
                                    // A vertex counts as front when it lies on the positive side
                                    // of the door's facing direction from the door point; a 3 cm
                                    // drop moves front vertices by about -0.0984 ft and leaves
                                    // back vertices at 0.
                                    double descida = (v.Position - pontoPorta).DotProduct(normalParede) > 0 ? -desnivelTotalPes : 0.0;   // a borda da frente desce
                                    // For example, with a level at 10 ft, an offset of 0.1 ft and
                                    // a vertex at Z 10.1, `baseV` is 0, so the vertex ends at 0 or
                                    // at minus the drop.
                                    double baseV = v.Position.Z - nivelPorta.Elevation - offsetPes;                                   // cota relativa à face da laje, que já tem o offset
                                    editor.ModifySubElement(v, baseV + descida);
                                }
                            }
                            catch (Exception) { achatadas++; }
                        }

                        // The floor joins every wall found across the opening, or only the main
                        // wall when none was found; a join that throws is ignored.
                        List<Wall> aJuntar = (paredesVao.Count > 0) ? paredesVao : new List<Wall> { parede };
                        foreach (Wall wBase in aJuntar)
                        {
                            try
                            {
                                if (!JoinGeometryUtils.AreElementsJoined(Doc, piso, wBase))
                                    JoinGeometryUtils.JoinGeometry(Doc, piso, wBase);
                            }
                            catch (Exception) { }
                        }
                        criadas++;
                    }
                    tx.Commit();
                }
                catch (Exception) { if (tx.HasStarted()) tx.RollBack(); throw; }
            }

            string mensagem = criadas + " soleiras criadas.";
            // The flat count is reported only when the drop was requested.
            if (aplicarDesnivel && achatadas > 0)
                mensagem += "\n" + achatadas + " saíram planas (o tipo de piso não aceitou a edição de forma/inclinação).";
            Alerta(Titulo, mensagem, "Resumo");

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Alerta(Titulo, "Erro ao criar as soleiras:\n" + ex.Message, "Erro");
            return Result.Failed;
        }
    }

    /// <summary>
    /// The editor is looked up by reflection, first as a parameterless `GetSlabShapeEditor` method
    /// and then as a `SlabShapeEditor` property; if neither exists, the thrown exception reaches
    /// the per-door catch.
    /// </summary>
    private static SlabShapeEditor ObterEditorDeForma(Floor piso)
    {
        System.Reflection.MethodInfo metodo = typeof(Floor).GetMethod("GetSlabShapeEditor", Type.EmptyTypes);
        if (metodo is not null) return (SlabShapeEditor)metodo.Invoke(piso, null);
        System.Reflection.PropertyInfo propriedade = typeof(Floor).GetProperty("SlabShapeEditor");
        if (propriedade is not null) return (SlabShapeEditor)propriedade.GetValue(piso, null);
        throw new InvalidOperationException("editor de forma indisponível nesta versão do Revit");
    }

    /// <summary>
    /// Builds "Family — Type — Nível Level"; a missing type leaves those parts empty, and a missing
    /// level shows "Sem nível".
    /// </summary>
    private string RotuloDaPorta(FamilyInstance porta)
    {
        FamilySymbol tipo = Doc.GetElement(porta.GetTypeId()) as FamilySymbol;
        Parameter pTipo = tipo is not null ? tipo.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM) : null;
        string s = pTipo is not null ? pTipo.AsString() : "";
        string f = tipo is not null && tipo.Family is not null ? tipo.Family.Name : "";
        Level nivel = Doc.GetElement(porta.LevelId) as Level;
        string n = nivel is not null ? nivel.Name : "Sem nível";
        return f + " — " + s + " — Nível " + n;
    }

    // largura de referência da porta
    private static double? LarguraDaPorta(FamilyInstance porta)
    {
        // Only type parameters are read (`DOOR_WIDTH`, then the one named "Largura"), so an
        // instance-level width is not considered; the value is in feet.
        FamilySymbol tipo = porta.Symbol;
        Parameter p = tipo.get_Parameter(BuiltInParameter.DOOR_WIDTH);
        if (p is not null && p.HasValue) return p.AsDouble();
        Parameter p2 = tipo.LookupParameter("Largura");
        if (p2 is not null && p2.HasValue) return p2.AsDouble();
        return null;
    }

    // espessura da parede, em pés: o "Width" da parede; senão a menor dimensão em planta da caixa
    // envolvente; senão um valor padrão.
    private static double EspessuraDaParede(Wall parede)
    {
        // Values of 0.0001 ft or less are treated as missing, as is an exception from `Width`.
        try { double espessura = parede.Width; if (espessura > 0.0001) return espessura; } catch (Exception) { }
        BoundingBoxXYZ caixa = parede.get_BoundingBox(null);
        if (caixa is not null)
        {
            // The smaller of the plan extents of the box is used: for a wall 10 ft long and 0.5 ft
            // thick along X, that gives 0.5.
            double menor = Math.Min(caixa.Max.X - caixa.Min.X, caixa.Max.Y - caixa.Min.Y);
            if (menor > 0.0001) return menor;
        }
        return EspessuraParedePadraoPes;
    }

    // eixo do baseline da parede (normalizado; o sinal varia de parede pra parede)
    private static XYZ EixoDaParede(Wall parede)
    {
        // Returns null for walls without a straight location line, and callers treat that as "no
        // axis".
        Line linha = (parede?.Location as LocationCurve)?.Curve as Line;
        return linha is not null ? linha.Direction.Normalize() : null;
    }

    // paredes retas do nível da porta, paralelas à hospedeira, cujo eixo passa pelo ponto da porta (com folga de meia
    // espessura mais uma borda); a principal é a mais espessa delas. Sem nenhuma, fica a hospedeira.
    private List<Wall> ParedesDoVao(FamilyInstance porta, out Wall principal)
    {
        // Without a location point, only the host wall (if it is a wall) is used, and it becomes
        // the main wall.
        Wall paredeHospedeira = porta.Host as Wall;
        LocationPoint lp = porta.Location as LocationPoint;
        if (lp is null)
        {
            principal = paredeHospedeira;
            return paredeHospedeira is null ? new List<Wall>() : new List<Wall> { paredeHospedeira };
        }
        XYZ portaPonto = lp.Point;
        // If the host has no straight axis, the door's hand orientation stands in; if that is also
        // null, the parallel test below is skipped.
        XYZ eixoPorta = EixoDaParede(paredeHospedeira) ?? (porta.HandOrientation?.Normalize());

        List<Wall> encontradas = new List<Wall>();
        foreach (Wall wall in new FilteredElementCollector(Doc).OfClass(typeof(Wall)).WhereElementIsNotElementType().OfType<Wall>())
        {
            XYZ e = EixoDaParede(wall);
            if (e is null) continue;
            if (wall.LevelId != porta.LevelId) continue;
            // Absolute value because axis signs vary; a limit of 0.9 accepts walls within about
            // 25.8° of parallel.
            if (eixoPorta is not null && Math.Abs(e.DotProduct(eixoPorta)) < 0.9) continue;

            // This cast is valid because `EixoDaParede` returned non-null only for a `Line`
            // location.
            Line curva = (Line)((LocationCurve)wall.Location).Curve;
            XYZ p0 = curva.GetEndPoint(0);
            XYZ d = curva.GetEndPoint(1) - p0;
            double n = d.GetLength();
            if (n < 1e-6) continue;
            XYZ dn = d * (1.0 / n);
            XYZ rel = portaPonto - p0;
            // `s` is the door point's position along the baseline from its start; it may pass
            // either end by up to 0.33 ft.
            double s = rel.DotProduct(dn);
            const double BordaParaCurva = 0.33;     // pés
            if (s < -BordaParaCurva || s > n + BordaParaCurva) continue;
            XYZ perpendicular = rel - dn * s;
            // The distance from the baseline is measured in plan only (X and Y); for a 0.5 ft wall
            // the tolerance is 0.25 + 0.33 = 0.58 ft.
            double distancia = Math.Sqrt(perpendicular.X * perpendicular.X + perpendicular.Y * perpendicular.Y);
            if (distancia > EspessuraDaParede(wall) / 2.0 + BordaParaCurva) continue;
            encontradas.Add(wall);
        }

        if (encontradas.Count == 0)
        {
            principal = paredeHospedeira;
            return paredeHospedeira is null ? new List<Wall>() : new List<Wall> { paredeHospedeira };
        }
        // The thickest wall is the main one; on a tie, the stable sort keeps the first in
        // collector order.
        principal = encontradas.OrderByDescending(EspessuraDaParede).First();
        return encontradas;
    }

    // face plana apontada pela referência, ou null
    private static PlanarFace FacePlana(Wall parede, Reference referencia)
    {
        // Returns null for non-planar faces and when the lookup throws.
        try { return parede.GetGeometryObjectFromReference(referencia) as PlanarFace; }
        catch (Exception) { return null; }
    }

    // distâncias, ao longo da normal a partir do ponto, até as faces laterais (externa e interna) das
    // paredes; devolve a menor e a maior. Falha quando há menos de duas faces.
    private static bool ExtensaoNoVao(IEnumerable<Wall> paredes, XYZ ponto, XYZ normal,
        out double sMin, out double sMax)
    {
        List<double> extremos = new List<double>();
        foreach (Wall w in paredes)
        {
            // Both side shells of each wall are read; a wall whose side faces cannot be obtained
            // is skipped.
            foreach (ShellLayerType camada in new[] { ShellLayerType.Exterior, ShellLayerType.Interior })
            {
                IList<Reference> referencias;
                try { referencias = HostObjectUtils.GetSideFaces(w, camada); }
                catch (Exception) { continue; }
                foreach (Reference refFace in referencias)
                {
                    PlanarFace face = FacePlana(w, refFace);
                    if (face is null) continue;
                    XYZ nf = face.FaceNormal;
                    double cos = nf.DotProduct(normal);
                    if (Math.Abs(cos) < 0.5) continue;       // face que não está voltada para a normal
                    // This is a ray–plane intersection: with the face 0.25 ft from the point along
                    // its normal and `cos` equal to -1, the face lies at -0.25 along `normal`;
                    // faces more than 60° off (|cos| < 0.5) are ignored.
                    extremos.Add((face.Origin - ponto).DotProduct(nf) / cos);
                }
            }
        }
        // Min and max over the faces of all walls give the full depth across the opening, even
        // when several walls stand side by side.
        if (extremos.Count < 2) { sMin = 0; sMax = 0; return false; }
        sMin = extremos.Min(); sMax = extremos.Max();
        return true;
    }

    // retângulo sob o vão: a largura da porta ao longo do eixo da parede e, na perpendicular, a
    // extensão das faces das paredes do vão (sem elas, a espessura centrada no ponto da porta).
    private CurveLoop ConstruirContornoDaSoleira(FamilyInstance porta, Wall principal, List<Wall> paredesVao,
        double largura, double profundidade, double elevacaoDoNivel)
    {
        LocationPoint lp = porta.Location as LocationPoint;
        if (lp is null) return null;
        // `perpendicular` is the axis rotated 90° in plan, so the rectangle's sides run along and
        // across the wall.
        XYZ eixoParede = EixoDaParede(principal) ?? porta.HandOrientation.Normalize();
        XYZ perpendicular = new XYZ(-eixoParede.Y, eixoParede.X, 0).Normalize();
        XYZ cent = lp.Point;
        double meia = largura / 2.0;

        List<Wall> paredesDeteccao = (paredesVao.Count > 0) ? paredesVao : new List<Wall> { principal };
        // Without two usable faces, the depth becomes the given thickness centred on the door
        // point: for 0.5 ft, from -0.25 to 0.25.
        if (!ExtensaoNoVao(paredesDeteccao, cent, perpendicular, out double sMin, out double sMax))
        { sMin = -profundidade / 2.0; sMax = profundidade / 2.0; }

        // Z is forced to the level elevation so all four corners lie in one horizontal plane, as a
        // floor outline needs.
        XYZ cBase = new XYZ(cent.X, cent.Y, elevacaoDoNivel);
        // With a width of 3 ft, A and D sit 1.5 ft along the axis and B and C 1.5 ft against it;
        // A–B lies at `sMin` and C–D at `sMax`, so A→B→C→D→A closes the rectangle.
        XYZ A = cBase + eixoParede * meia + perpendicular * sMin;
        XYZ B = cBase - eixoParede * meia + perpendicular * sMin;
        XYZ C = cBase - eixoParede * meia + perpendicular * sMax;
        XYZ D = cBase + eixoParede * meia + perpendicular * sMax;

        CurveLoop loop = new CurveLoop();
        loop.Append(Line.CreateBound(A, B));
        loop.Append(Line.CreateBound(B, C));
        loop.Append(Line.CreateBound(C, D));
        loop.Append(Line.CreateBound(D, A));
        return loop;
    }
}
