/*
 * Places door instances in Revit walls, measured from a corner or T junction formed with a second
 * wall. ExecuteCommand builds a catalogue of the loaded door types and repeatedly shows PortaForm
 * to pick one. For each door the user makes two picks: a wall face, then a reference wall.
 * PrepararInsercao turns those picks into an Insercao holding either a refusal reason or a point,
 * level and two orientation vectors. CriarInstanciaPorta then creates and orients the instance
 * inside its own transaction. Doc, UiDoc and UiApp come from BaseCommand, and a type is activated
 * in a separate transaction before any instance of it is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using WelveVia.Infrastructure.Templates;
using WelveVia.UI.Forms;

namespace WelveVia.Revit.Commands
{
    /// <summary>
    /// Porta posicionada a partir de um canto ou de um T:
    ///   1) clica na FACE da parede onde a porta vai entrar;
    ///   2) clica na PAREDE-REFERÊNCIA (a do canto, ou a do T);
    ///   3) a junção é a intersecção dos eixos; a porta é colocada no trecho mais longo da parede,
    ///      a partir da face da parede de referência mais a boneca (mínimo de 10 cm);
    ///   4) a folha fica voltada para o lado do clique e a dobradiça para o lado oposto ao canto.
    ///
    /// Cada tipo de porta carregado no projeto vira um item na lista do formulário.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class DoorCommand : BaseCommand
    {
        private const string Titulo = "Porta";

        /// <summary>
        /// An existing door or window on the same wall whose location point lies closer than 30 cm
        /// to the new point blocks the insertion.
        /// </summary>
        private static readonly double ToleranciaSobreposicaoPes =
            UnitUtils.ConvertToInternalUnits(30.0, UnitTypeId.Centimeters);

        /// <summary>
        /// Lets the intersection of the two axes fall up to 30 cm beyond either wall's end points
        /// and still count as a junction.
        /// </summary>
        private static readonly double ToleranciaJuncaoPes =
            UnitUtils.ConvertToInternalUnits(30.0, UnitTypeId.Centimeters);

        /// <summary>
        /// A jamb (boneca) entered below 10 cm is raised to this value before any length check.
        /// </summary>
        private static readonly double BonecaMinimaPes =
            UnitUtils.ConvertToInternalUnits(10.0, UnitTypeId.Centimeters);

        private static readonly double DeslocamentoNivelPes =
            UnitUtils.ConvertToInternalUnits(5.0, UnitTypeId.Centimeters);

        /// <summary>
        /// Both switches are false, so the facing flip is done only when FacingOrientation points
        /// away from the clicked side; setting true reverses the outcome.
        /// </summary>
        private static readonly bool InverterAbertura = false;

        private static readonly bool InverterDobradica = false;
        
        /// <summary>
        /// Face picks reach AllowReference with only a reference, so the element is fetched from
        /// the document; only Basic walls are accepted, not curtain or stacked kinds.
        /// </summary>
        private class FiltroFacesDeParede : ISelectionFilter
        {
            private readonly Document _doc;
            public FiltroFacesDeParede(Document doc) { _doc = doc; }
            private static bool Permite(Element elem) => elem is Wall w && w.WallType.Kind == WallKind.Basic;
            public bool AllowElement(Element elem) => Permite(elem);
            public bool AllowReference(Reference reference, XYZ position)
                => Permite(_doc.GetElement(reference.ElementId));
        }

        /// <summary>
        /// Picking is by element, so AllowElement does the filtering and every reference is
        /// accepted.
        /// </summary>
        private class FiltroParedes : ISelectionFilter
        {
            public bool AllowElement(Element elem) => elem is Wall w && w.WallType.Kind == WallKind.Basic;
            public bool AllowReference(Reference reference, XYZ position) => true;
        }

        /// <summary>
        /// Returns Succeeded on normal exit, including cancel or an empty catalogue; Failed only
        /// when an exception escapes the outer try.
        /// </summary>
        protected override Result ExecuteCommand()
        {
            try
            {
                // catálogo: um item na lista pra CADA tipo carregado
                var tipos = new Dictionary<string, FamilySymbol>();
                // Keys are display names, so two symbols with the same family and type name
                // collapse into one entry and the last one enumerated wins.
                foreach (FamilySymbol s in new FilteredElementCollector(Doc)
                    .OfCategory(BuiltInCategory.OST_Doors).WhereElementIsElementType().OfType<FamilySymbol>())
                {
                    tipos[NomeExibicaoTipoPorta(s)] = s;   // Família - Tipo: portas de famílias diferentes separam
                }

                var catalogo = new CatalogoDeTipos(Doc, UiApp.Application,
                    tipos.ToDictionary(p => p.Key, p => (ElementType)p.Value),
                    "FamilySymbol", BuiltInCategory.OST_Doors, null, " - ");

                // With no door types the command ends early, without showing the form.
                if (catalogo.Total == 0)
                {
                    Alerta(Titulo, "Nenhum tipo de porta carregado no projeto.", "Aviso");
                    return Result.Succeeded;
                }

                var selecaoFace = new FiltroFacesDeParede(Doc);
                var selecaoParede = new FiltroParedes();
                int inseridas = 0;

                // Each pass of this outer loop handles one chosen type; it ends when the form is
                // not confirmed or the user declines to continue.
                while (true)
                {
                    var form = new PortaForm(catalogo.Nomes());
                    // Setting the Revit main window as owner keeps the modal WPF form attached to
                    // Revit.
                    new WindowInteropHelper(form) { Owner = UiApp.MainWindowHandle };
                    form.ShowDialog();
                    if (!form.Confirmado) break;

                    // A null result shows the load error, and the continue brings the form back
                    // instead of ending the command.
                    var symbol = catalogo.Resolver(form.TipoSelecionado, out string erroCarga) as FamilySymbol;
                    if (symbol == null)
                    {
                        Alerta(Titulo, "Não foi possível carregar o tipo de porta: " + erroCarga, "Erro");
                        continue;
                    }

                    double bonecaPes = UnitUtils.ConvertToInternalUnits(form.BonecaCm, UnitTypeId.Centimeters);
                    // May be null when the type exposes none of the width parameters; placement
                    // then measures only the jamb and skips the combined length check.
                    double? larguraPortaPes = LarguraTipoPorta(symbol);

                    // An inactive symbol has to be activated and regenerated, committed in its own
                    // transaction, before NewFamilyInstance can use it.
                    if (!symbol.IsActive)
                    {
                        using (var tx = new Transaction(Doc, "Ativar Tipo de Porta"))
                        {
                            tx.Start();
                            symbol.Activate();
                            Doc.Regenerate();
                            tx.Commit();
                        }
                    }

                    // Each pass places at most one door; ESC on either pick leaves this loop and
                    // goes to the "more doors" question.
                    while (true)
                    {
                        Reference refFace;
                        try { refFace = UiDoc.Selection.PickObject(ObjectType.Face, selecaoFace, "Clique 1: face da parede (ESC para encerrar ou trocar família)"); }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { break; }

                        var paredeClicada = Doc.GetElement(refFace.ElementId) as Wall;
                        // The face pick point is used only to decide which side of the wall the
                        // click was on.
                        XYZ ponto = refFace.GlobalPoint;

                        Reference refRef;
                        try { refRef = UiDoc.Selection.PickObject(ObjectType.Element, selecaoParede, "Clique 2: parede do canto ou T de referência"); }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { break; }

                        var paredeRef = Doc.GetElement(refRef.ElementId) as Wall;
                        if (paredeRef.Id == paredeClicada.Id)
                        {
                            Alerta(Titulo, "Clique 2 deve ser numa parede diferente da porta.", "Aviso");
                            continue;
                        }

                        // Runs outside any transaction because it only reads geometry and
                        // parameters; a non-null Motivo skips creation and waits for new picks.
                        var ins = PrepararInsercao(paredeClicada, ponto, paredeRef, bonecaPes, larguraPortaPes);
                        if (ins.Motivo != null)
                        {
                            Alerta(Titulo, ins.Motivo, "Aviso");
                            continue;
                        }

                        // One transaction per door, so a failure rolls back only that door and the
                        // picking loop goes on.
                        using (var tx = new Transaction(Doc, "Colocar Porta"))
                        {
                            tx.Start();
                            try
                            {
                                CriarInstanciaPorta(symbol, paredeClicada, ins);
                                tx.Commit();
                                inseridas++;
                            }
                            catch (Exception ex)
                            {
                                if (tx.HasStarted()) tx.RollBack();
                                Alerta(Titulo, "Erro ao criar a porta: " + ex.Message, "Erro");
                            }
                        }
                    }

                    if (!Confirmar(Titulo, "Deseja inserir mais alguma porta?", "Confirmar")) break;
                }

                // The count covers doors from every type chosen during the command.
                if (inseridas > 0) Alerta(Titulo, $"{inseridas} porta(s) criada(s).", "Resumo");
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                Alerta(Titulo, "Erro no plugin Porta:\n\n" + ex, "Erro");
                return Result.Failed;
            }
        }

        /// <summary>
        /// Looks up the enum member by its name; a name that is not in the BuiltInParameter enum
        /// returns false and the caller skips it.
        /// </summary>
        private static bool TentarBuiltInParameter(string nome, out BuiltInParameter bip)
            => Enum.TryParse(nome, out bip);

        /// <summary>
        /// Builds "Family - Type", taking the type from SYMBOL_NAME_PARAM, falling back to Name
        /// when that is null or empty, and dropping the family part when there is no family.
        /// </summary>
        private static string NomeExibicaoTipoPorta(FamilySymbol s)
        {
            Parameter pNomeTipo = s.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM);
            string tipo = pNomeTipo != null ? pNomeTipo.AsString() : null;
            if (string.IsNullOrEmpty(tipo)) tipo = s.Name;
            string fam = s.Family != null ? s.Family.Name : null;
            return fam == null ? tipo : fam + " - " + tipo;
        }

        /// <summary>
        /// Tries three width parameters in order and returns the first one that has a value, or
        /// null if none does.
        /// </summary>
        private static double? LarguraTipoPorta(FamilySymbol s)
        {
            foreach (string nome in new[] { "FAMILY_WIDTH_PARAM", "DOOR_WIDTH", "FAMILY_ROUGH_WIDTH_PARAM" })
            {
                if (!TentarBuiltInParameter(nome, out BuiltInParameter bip)) continue;
                Parameter p = s.get_Parameter(bip);
                if (p != null && p.HasValue) return p.AsDouble();   // em pés, sempre
            }
            return null;
        }

        /// <summary>
        /// Scans every door and window instance in the document, keeping only those hosted by this
        /// wall that have a point location.
        /// </summary>
        private bool JaExisteAberturaProxima(Wall parede, XYZ ponto)
        {
            foreach (var cat in new[] { BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows })
            {
                foreach (FamilyInstance inst in new FilteredElementCollector(Doc)
                    .OfCategory(cat).WhereElementIsNotElementType().OfType<FamilyInstance>())
                {
                    if (inst.Host == null || inst.Host.Id != parede.Id) continue;
                    if (!(inst.Location is LocationPoint lp)) continue;
                    if (lp.Point.DistanceTo(ponto) < ToleranciaSobreposicaoPes) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A non-null Motivo means the insertion was refused and the other fields are left unset.
        /// </summary>
        private class Insercao
        {
            public XYZ Ponto;                     // ponto de inserção sobre o eixo da parede
            public Level Nivel;                   // nível base da parede, nunca derivado do Z do clique
            public XYZ LadoClique;                // perpendicular ao eixo, para o lado da face clicada
            public XYZ DirecaoAfastamentoCanto;   // direção ao longo do eixo, afastando-se da parede de referência
            public string Motivo;                 // preenchido: descreve por que recusar
        }

        /// <summary>
        /// Works in plan at the Z of the wall start. Example: axis (0,0)-(10,0), axes cross at t=2,
        /// reference width 0.5, jamb 0.5, door width 3 (feet). The longer side is +X with 8, the
        /// reference face is at x=2.25, space is 7.75 ≥ 3.5, and the door centre lands at
        /// x=2.25+0.5+1.5=4.25.
        /// </summary>
        private Insercao PrepararInsercao(Wall parede, XYZ pontoFace, Wall paredeRef, double bonecaPes, double? larguraPortaPes)
        {
            if (!(parede.Location is LocationCurve lc))
                return new Insercao { Motivo = "parede sem eixo reconhecível" };

            // Only the end points are used, so a curved axis is treated as its chord.
            XYZ p0 = lc.Curve.GetEndPoint(0);
            XYZ p1 = lc.Curve.GetEndPoint(1);
            double z = p0.Z;
            XYZ a = new XYZ(p0.X, p0.Y, z);   // eixo em 2D, na cota do início da parede
            XYZ b = new XYZ(p1.X, p1.Y, z);
            double compPes = a.DistanceTo(b);
            if (compPes < 0.01)
                return new Insercao { Motivo = "parede com comprimento zero" };

            XYZ dir = (b - a).Normalize();
            XYZ click = new XYZ(pontoFace.X, pontoFace.Y, z);
            // The wall direction rotated 90° counterclockwise in plan.
            XYZ normal = new XYZ(-dir.Y, dir.X, 0);

            // lado do clique em relação ao eixo
            double tCurva = (click.X - a.X) * dir.X + (click.Y - a.Y) * dir.Y;
            // Foot of the click on the axis; the sign of the offset from it chooses the side, and
            // a click exactly on the axis counts as the normal side.
            XYZ ptEixo = new XYZ(a.X + dir.X * tCurva, a.Y + dir.Y * tCurva, z);
            XYZ ladoClique = (click - ptEixo).DotProduct(normal) >= 0 ? normal : normal.Negate();

            LocationCurve lcRef = paredeRef.Location as LocationCurve;
            if (lcRef == null)
                return new Insercao { Motivo = "parede de referência sem eixo reconhecível" };

            XYZ ra = new XYZ(lcRef.Curve.GetEndPoint(0).X, lcRef.Curve.GetEndPoint(0).Y, z);
            XYZ rb = new XYZ(lcRef.Curve.GetEndPoint(1).X, lcRef.Curve.GetEndPoint(1).Y, z);
            double refCompPes = ra.DistanceTo(rb);
            if (refCompPes < 0.01)
                return new Insercao { Motivo = "parede de referência com comprimento zero" };

            XYZ refDir = (rb - ra).Normalize();
            // 2D cross product of the two unit directions; near zero means the axes are parallel
            // and never meet.
            double det = dir.X * refDir.Y - dir.Y * refDir.X;
            if (Math.Abs(det) < 1e-6)
                return new Insercao { Motivo = "as paredes são paralelas, não formam junção" };

            double dpx = ra.X - a.X, dpy = ra.Y - a.Y;
            // Solves a + t·dir = ra + s·refDir by Cramer's rule; both directions are unit length,
            // so t and s are distances in feet along each axis.
            double t = (dpx * refDir.Y - dpy * refDir.X) / det;   // cruzamento sobre a parede da porta
            double s = (dpx * dir.Y - dpy * dir.X) / det;         // sobre a de referência
            double toler = ToleranciaJuncaoPes;
            // Example: t = -0.5 ft, a crossing just before the wall start, still passes because
            // the tolerance is about 0.98 ft.
            if (t < -toler || t > compPes + toler || s < -toler || s > refCompPes + toler)
                return new Insercao { Motivo = "a parede de referência não encosta na parede da porta" };

            XYZ junta = new XYZ(a.X + dir.X * t, a.Y + dir.Y * t, z);   // junção dos eixos
            double distAteInicio = t;
            double distAteFim = compPes - t;
            XYZ direcaoAfastamento;
            double distEscolhida;
            // The door goes on the longer side of the junction; a tie goes toward the wall start.
            if (distAteInicio >= distAteFim) { direcaoAfastamento = dir.Negate(); distEscolhida = distAteInicio; }
            else { direcaoAfastamento = dir; distEscolhida = distAteFim; }

            // Moves half the reference wall's width from the junction along the chosen direction.
            XYZ pFaceRef = junta + direcaoAfastamento.Multiply(paredeRef.Width / 2); // face da parede de referência
            double espacoDisponivel = distEscolhida - paredeRef.Width / 2;
            if (espacoDisponivel <= 0)
                return new Insercao { Motivo = "parede da porta muito curta para a boneca" };
            double bonecaEfetiva = Math.Max(bonecaPes, BonecaMinimaPes);
            // The jamb has to be strictly shorter than the free space; equal lengths are refused.
            if (bonecaEfetiva >= espacoDisponivel)
                return new Insercao { Motivo = "distância da boneca maior que o espaço disponível nessa parede" };
            if (larguraPortaPes.HasValue && espacoDisponivel < bonecaEfetiva + larguraPortaPes.Value)
                return new Insercao { Motivo = "parede muito curta pra boneca + largura da porta" };
            
            // With a known width the point is the door centre (jamb plus half width from the
            // face); otherwise it sits at the jamb distance.
            double deslocamentoPorta = larguraPortaPes.HasValue ? bonecaEfetiva + larguraPortaPes.Value / 2 : bonecaEfetiva;
            XYZ ponto = pFaceRef + direcaoAfastamento.Multiply(deslocamentoPorta);

            if (JaExisteAberturaProxima(parede, ponto))
                return new Insercao { Motivo = "já existe porta/janela próxima dessa posição" };

            // The level comes from the wall's base constraint, so the height of the click plays no
            // part.
            Parameter pPar = parede.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT);
            Level nivel = pPar != null ? Doc.GetElement(pPar.AsElementId()) as Level : null;
            if (nivel == null)
                return new Insercao { Motivo = "não foi possível determinar o nível base da parede" };

            return new Insercao
            {
                Ponto = ponto,
                Nivel = nivel,
                LadoClique = ladoClique,
                DirecaoAfastamentoCanto = direcaoAfastamento
            };
        }

        /// <summary>
        /// Writes to the first writable one of sill height or elevation and reports whether any was
        /// set; the caller ignores the result.
        /// </summary>
        private static bool DefinirDeslocamentoNivel(FamilyInstance inst, double deslocamentoPes)
        {
            foreach (string nome in new[] { "INSTANCE_SILL_HEIGHT_PARAM", "INSTANCE_ELEVATION_PARAM" })
            {
                if (!TentarBuiltInParameter(nome, out BuiltInParameter bip)) continue;
                Parameter p = inst.get_Parameter(bip);
                if (p == null || p.IsReadOnly) continue;
                p.Set(deslocamentoPes);
                return true;
            }
            return false;
        }

        private FamilyInstance CriarInstanciaPorta(FamilySymbol symbol, Wall parede, Insercao ins)
        {
            // The point lies on the wall axis at the start Z, and the wall is passed as host so
            // the door cuts it.
            var inst = Doc.Create.NewFamilyInstance(ins.Ponto, symbol, parede, ins.Nivel, StructuralType.NonStructural);

            // Regeneration updates FacingOrientation and HandOrientation of the new instance
            // before the flip tests read them.
            Doc.Regenerate();

            // deslocamento da base da porta em relação ao nível
            DefinirDeslocamentoNivel(inst, DeslocamentoNivelPes);

            // folha voltada para o lado do clique
            try
            {
                // With InverterAbertura false this flips when facing points away from the clicked
                // side (dot < 0), leaving the leaf toward the click; exceptions are swallowed so
                // the door stays unflipped.
                if ((inst.FacingOrientation.DotProduct(ins.LadoClique) >= 0) == InverterAbertura
                    && inst.CanFlipFacing)
                {
                    inst.flipFacing();
                    Doc.Regenerate();
                }
            }
            catch { }

            // dobradiça em relação ao canto
            if (ins.DirecaoAfastamentoCanto != null)
            {
                try
                {
                    // With InverterDobradica false this flips when HandOrientation points toward
                    // the reference wall (dot < 0), so hand ends pointing away from the corner.
                    if ((inst.HandOrientation.DotProduct(ins.DirecaoAfastamentoCanto) >= 0) == InverterDobradica
                        && inst.CanFlipHand)
                    {
                        inst.flipHand();
                    }
                }
                catch { }
            }

            return inst;
        }
    }
}
