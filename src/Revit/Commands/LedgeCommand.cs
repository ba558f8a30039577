using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using WelveVia.Infrastructure.Templates;
using WelveVia.UI.Forms;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelveVia.Revit.Commands
{
    /// <summary>
    /// Cria um peitoril (laje muito fina) sob cada janela da fase escolhida. Usa um tipo de piso
    /// que o usuário deve ter configurado (material + espessura) — o comando só controla a altura
    /// em relação ao nível ("Altura do deslocamento do nível"). Mantém a janela intacta e só une
    /// o piso na parede, no sentido que o peitoril corta a parede.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class LedgeCommand : BaseCommand
    {
        const string Titulo = "Peitoril";

        /// <summary>
        /// 2 cm is about 0.0656 ft. It is extra depth past the wall face on the Orientation side.
        /// </summary>
        static readonly double GapExternoPes = UnitUtils.ConvertToInternalUnits(2.0, UnitTypeId.Centimeters);
        /// <summary>
        /// 5 cm is about 0.164 ft, measured as a 3D distance between centres.
        /// </summary>
        static readonly double ToleranciaDuplicadoPes = UnitUtils.ConvertToInternalUnits(5.0, UnitTypeId.Centimeters);

        protected override Result ExecuteCommand()
        {
            try
            {
                List<Phase> fases = Doc.Phases.Cast<Phase>().ToList();
                if (fases.Count == 0)
                {
                    Alerta(Titulo, "O projeto não tem fases configuradas.", "Erro");
                    // Expected stops return Succeeded after the alert. Failed is reserved for
                    // unexpected exceptions.
                    return Result.Succeeded;
                }

                // Catálogo de tipos de piso do projeto.
                Dictionary<string, ElementType> tiposDoProjeto = new Dictionary<string, ElementType>();
                foreach (FloorType ft in new FilteredElementCollector(Doc).OfClass(typeof(FloorType)).OfType<FloorType>())
                {
                    Parameter pNome = ft.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM);
                    string nome = pNome != null ? pNome.AsString() : "Tipo sem nome";
                    // Types with the same name overwrite each other, so the last one collected
                    // wins. A missing or null name falls back to a fixed label.
                    tiposDoProjeto[nome ?? "Tipo sem nome"] = ft;
                }
                CatalogoDeTipos catalogo = new CatalogoDeTipos(
                    Doc, UiApp.Application, tiposDoProjeto, "FloorType",
                    BuiltInCategory.OST_Floors, recursoNoPadrao: null, separador: " - ");

                if (catalogo.Total == 0)
                {
                    Alerta(Titulo, "Nenhum tipo de piso carregado no projeto para usar como peitoril.", "Erro");
                    return Result.Succeeded;
                }

                // Dicionário de nome -> Phase. Em caso de duplicidade de nomes, mantemos a última
                // para nunca estourar ArgumentException ao popular o ComboBox da janela.
                Dictionary<string, Phase> dicFases = new Dictionary<string, Phase>();
                foreach (Phase fase in fases)
                {
                    dicFases[fase.Name] = fase;
                }

                PeitorilForm janela = new PeitorilForm(
                    dicFases.Keys.OrderBy(n => n, StringComparer.Ordinal),
                    catalogo.Nomes());
                // Owning the dialog with Revit's main window keeps it modal above Revit.
                new System.Windows.Interop.WindowInteropHelper(janela).Owner = UiApp.MainWindowHandle;
                janela.ShowDialog();

                if (!janela.Confirmado)
                    return Result.Succeeded;

                Phase faseEscolhida = dicFases[janela.FaseSelecionada];
                string erroTipoPiso;
                FloorType tipoPiso = catalogo.Resolver(janela.TipoPisoSelecionado, out erroTipoPiso) as FloorType;
                if (tipoPiso == null)
                {
                    Alerta(Titulo, "Não foi possível trazer o tipo de piso para o projeto: " + erroTipoPiso, "Erro");
                    return Result.Succeeded;
                }
                // Example: 90 cm becomes about 2.953 ft.
                double alturaPeitoril = UnitUtils.ConvertToInternalUnits(janela.AlturaCm, UnitTypeId.Centimeters);

                // Janelas da fase escolhida (independente de nível).
                List<FamilyInstance> janelas = new FilteredElementCollector(Doc)
                    .OfCategory(BuiltInCategory.OST_Windows)
                    .WhereElementIsNotElementType()
                    .OfType<FamilyInstance>()
                    .Where(j => j.CreatedPhaseId == faseEscolhida.Id)
                    .ToList();

                if (janelas.Count == 0)
                {
                    Alerta(Titulo, "Nenhuma janela encontrada na fase '" + faseEscolhida.Name + "'.", "Erro");
                    return Result.Succeeded;
                }

                List<Element> pisosExistentes = new FilteredElementCollector(Doc)
                    .OfClass(typeof(Floor))
                    .WhereElementIsNotElementType()
                    .OfType<Floor>()
                    .Where(p => p.GetTypeId() == tipoPiso.Id)
                    .Cast<Element>()
                    .ToList();

                int criados = 0;
                int pulados = 0;
                int falhas = 0;
                string ultimoErro = null;

                using (Transaction t = new Transaction(Doc, "Criar peitoril nas janelas"))
                {
                    t.Start();
                    try
                    {
                        foreach (FamilyInstance janelaDaFase in janelas)
                        {
                            string errInterno;
                            string resultado = ProcessarJanela(janelaDaFase, tipoPiso, pisosExistentes, alturaPeitoril, out errInterno);

                            // Every result other than "criado" and "falha" is counted as skipped,
                            // including "duplicado" and the missing-wall, level and width cases.
                            if (resultado == "criado")
                            {
                                criados++;
                            }
                            else if (resultado == "falha")
                            {
                                falhas++;
                                ultimoErro = errInterno;
                            }
                            else
                            {
                                pulados++;
                            }
                        }
                        // All windows share one transaction. An exception that escapes
                        // ProcessarJanela rolls back every ledge of the run, not only the current
                        // window.
                        t.Commit();
                    }
                    catch (Exception ex)
                    {
                        if (t.HasStarted())
                            t.RollBack();
                        Alerta(Titulo, "Erro ao criar peitoris: " + ex.Message, "Erro");
                        // After a rollback nothing from this run is kept, and the summary is never
                        // shown.
                        return Result.Succeeded;
                    }
                }

                string resumo = "Peitoris criados: " + criados +
                                "\nJanelas puladas: " + pulados +
                                "\nFalhas: " + falhas;
                if (ultimoErro != null)
                    resumo += "\n\nÚltimo erro: " + ultimoErro;
                Alerta(Titulo, resumo, "Resumo");

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                Alerta(Titulo, "Erro no plugin Peitoril:\n\n" + ex.ToString(), "Erro");
                return Result.Failed;
            }
        }

        /// <summary>
        /// Tenta criar um peitoril para a janela, com até duas tentativas. Se uma tentativa
        /// falhar, o piso criado nela é apagado antes de seguir.
        /// </summary>
        /// <returns>"criado" | "duplicado" | "falha" | "sem_parede" | "parede_curva" | "sem_largura" | "sem_nivel"</returns>
        string ProcessarJanela(FamilyInstance janela, FloorType tipoPiso, List<Element> pisosExistentes,
                               double alturaPeitoril, out string erro)
        {
            erro = null;

            Wall parede = ParedeDaJanela(janela);
            if (parede == null) return "sem_parede";

            LocationCurve locPar = parede.Location as LocationCurve;
            // MontarContorno casts the wall curve to Line, so arcs and other curves must stop
            // here.
            if (locPar == null || !(locPar.Curve is Line)) return "parede_curva";

            // MontarContorno casts the window location to LocationPoint.
            if (!(janela.Location is LocationPoint)) return "sem_parede";

            double? larguraJanela = LarguraDaJanela(janela);
            if (!larguraJanela.HasValue) return "sem_largura";

            Level levelJanela = Doc.GetElement(janela.LevelId) as Level;
            if (levelJanela == null) return "sem_nivel";

            // Elevação absoluta onde o peitoril deve nascer = nível da janela + altura desejada do peitoril.
            double elevacaoAbsoluta = levelJanela.Elevation + alturaPeitoril;

            XYZ centro;
            CurveLoop loop = MontarContorno(janela, parede, elevacaoAbsoluta, larguraJanela.Value, out centro);

            // Duplicates are checked before creating, against existing floors of the chosen type
            // and those created earlier in this run.
            if (JaTemPeitoril(centro, pisosExistentes)) return "duplicado";

            // Both attempts use the same loop and type. erro keeps the message of the last failed
            // attempt.
            for (int tentativa = 0; tentativa < 2; tentativa++)
            {
                Floor peitoril = null;
                try
                {
                    peitoril = Floor.Create(Doc, new List<CurveLoop> { loop }, tipoPiso.Id, levelJanela.Id);
                    // Regenerate so the new floor's parameters are available before the offset is
                    // set.
                    Doc.Regenerate();

                    Parameter pOffset = ParametroDeOffsetDoPiso(peitoril);
                    // Throwing here sends the attempt to the catch, which deletes the floor just
                    // created.
                    if (pOffset == null || pOffset.IsReadOnly)
                        throw new Exception("Parâmetro 'Altura do deslocamento do nível' indisponível neste tipo de piso.");
                    pOffset.Set(alturaPeitoril);
                    Doc.Regenerate();

                    Parameter pAmbiente = peitoril.LookupParameter("Delimitação de ambientes")
                                       ?? peitoril.LookupParameter("Room Bounding");
                    if (pAmbiente != null && !pAmbiente.IsReadOnly)
                        pAmbiente.Set(0);

                    // Registering the new floor lets later windows in this same run detect it as a
                    // duplicate.
                    pisosExistentes.Add(peitoril);

                    UnirSemCortarPeitoril(parede, peitoril);

                    return "criado";
                }
                catch (Exception erroTentativa)
                {
                    // Reverte o peitoril criado nesta tentativa.
                    if (peitoril != null && peitoril.IsValidObject)
                        Doc.Delete(peitoril.Id);
                    erro = erroTentativa.Message;
                }
            }

            return "falha";
        }

        // ---- Helpers

        static Parameter ParametroDeOffsetDoPiso(Floor piso)
        {
            return piso.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)
                ?? piso.LookupParameter("Altura do deslocamento do nível");
        }

        /// <summary>
        /// Largura da janela. Prioriza o parâmetro de instância
        /// (onde fica o valor variável no dia a dia do projeto); cai pro tipo só se a instância não tiver.
        /// </summary>
        double? LarguraDaJanela(FamilyInstance janela)
        {
            Parameter pInst = janela.LookupParameter("Largura");
            // AsDouble returns internal units (feet), matching the other lengths in the contour.
            if (pInst != null && pInst.HasValue) return pInst.AsDouble();

            Element tipoJ = Doc.GetElement(janela.GetTypeId());
            Parameter pTipo = tipoJ?.LookupParameter("Largura");
            if (pTipo != null && pTipo.HasValue) return pTipo.AsDouble();

            return null;
        }

        /// <summary>
        /// Espessura de uma parede, protegendo casos em que Width levanta ou volta zero.
        /// Espessuras negativas ou degeneradas resultam em 0 — quem chama decide como tratar.
        /// </summary>
        static double EspessuraDaParede(Wall parede)
        {
            try
            {
                double w = parede.Width;
                // Widths at or below 1e-4 ft, about 0.03 mm, are treated as zero.
                return w > 1e-4 ? w : 0.0;
            }
            catch (Exception)
            {
                return 0.0;
            }
        }

        /// <summary>
        /// <c>janela.Host</c> nem sempre é a parede mais adequada para o peitoril. Aqui
        /// procuramos, entre as paredes retas do nível da janela paralelas ao host, a mais grossa cujo volume de
        /// espessura (perpendicular ao eixo, em planta) e intervalo de comprimento (ao longo do
        /// eixo) contenham o centro da janela, com tolerância. Assim paredes paralelas empilhadas
        /// — sanca + parede, duas paredes coladas — escolhem a mais grossa.
        /// </summary>
        Wall ParedeDaJanela(FamilyInstance janela)
        {
            Wall hostDireto = janela.Host as Wall;
            LocationPoint locJanela = janela.Location as LocationPoint;
            if (locJanela == null) return hostDireto;

            XYZ centroJanela = locJanela.Point;

            // With no straight host wall dirHost stays null, so the parallelism filter is skipped
            // and every straight wall on the level is a candidate.
            Line linhaHost = hostDireto?.Location is LocationCurve lh ? lh.Curve as Line : null;
            XYZ dirHost = linhaHost != null ? linhaHost.Direction.Normalize() : null;

            Wall melhorParede = hostDireto;
            // Starting from the host's thickness means a candidate replaces the host only if it is
            // strictly thicker. Ties keep the host.
            double melhorEspessura = hostDireto != null ? EspessuraDaParede(hostDireto) : 0.0;

            FilteredElementCollector paredes = new FilteredElementCollector(Doc)
                .OfClass(typeof(Wall))
                .WhereElementIsNotElementType();

            foreach (Wall p in paredes.OfType<Wall>())
            {
                LocationCurve lc = p.Location as LocationCurve;
                Line l = lc?.Curve as Line;
                if (l == null) continue;
                if (p.LevelId != janela.LevelId) continue;

                XYZ dirP = l.Direction.Normalize();

                // Mesmo grupo angular: paralela ao host (|cosseno| >= 0,9).
                if (dirHost != null && Math.Abs(dirP.DotProduct(dirHost)) < 0.9) continue;

                XYZ p0 = l.GetEndPoint(0);
                XYZ pLinha = l.GetEndPoint(1) - p0;
                double comprimento = pLinha.GetLength();
                if (comprimento < 1e-6) continue;
                XYZ dirLinha = pLinha * (1.0 / comprimento);

                // Posição ao longo do eixo da parede (em pés): dentro do segmento + tolerância.
                const double tolLinha = 0.33;
                XYZ vetJanela = centroJanela - p0;
                double t = vetJanela.DotProduct(dirLinha);
                if (t < -tolLinha || t > comprimento + tolLinha) continue;

                XYZ perp = vetJanela - dirLinha * t;
                // Only the plan distance counts. A height difference between the window point and
                // the wall line is ignored.
                double dist = Math.Sqrt(perp.X * perp.X + perp.Y * perp.Y);

                double espessura = EspessuraDaParede(p);
                if (dist <= espessura / 2.0 + tolLinha && espessura > melhorEspessura)
                {
                    melhorParede = p;
                    melhorEspessura = espessura;
                }
            }
            return melhorParede;
        }

        CurveLoop MontarContorno(FamilyInstance janela, Wall parede, double elevacaoAbsoluta,
                                 double larguraJanela, out XYZ centro)
        {
            Curve linha = ((LocationCurve)parede.Location).Curve;
            XYZ dirParede = ((Line)linha).Direction.Normalize();
            XYZ dirOrientacaoParede = parede.Orientation.Normalize();

            XYZ janelaPoint = ((LocationPoint)janela.Location).Point;
            XYZ p0Parede = linha.GetEndPoint(0);
            // The window point is projected onto the wall axis, so the ledge is centred on the
            // wall's centreline even if the insertion point is off-axis.
            double t = (janelaPoint - p0Parede).DotProduct(dirParede);
            XYZ centroLinha = p0Parede + (dirParede * t);

            centro = new XYZ(centroLinha.X, centroLinha.Y, elevacaoAbsoluta);

            double metadeLargura = larguraJanela / 2.0;
            double metadeEspessura = parede.Width / 2.0;

            // The rectangle spans the window width along the wall axis. Across the wall it runs
            // from the face opposite Orientation to 2 cm past the face Orientation points to.
            // Example: a 15 cm wall and a 120 cm window give a 120 × 17 cm footprint.
            XYZ a = centro - (dirParede * metadeLargura) - (dirOrientacaoParede * metadeEspessura);
            XYZ b = centro + (dirParede * metadeLargura) - (dirOrientacaoParede * metadeEspessura);
            XYZ c = centro + (dirParede * metadeLargura) + (dirOrientacaoParede * (metadeEspessura + GapExternoPes));
            XYZ d = centro - (dirParede * metadeLargura) + (dirOrientacaoParede * (metadeEspessura + GapExternoPes));

            // The edges follow a→b→c→d→a so that each line starts where the previous one ends,
            // closing the loop.
            return CurveLoop.Create(new List<Curve>
            {
                Line.CreateBound(a, b),
                Line.CreateBound(b, c),
                Line.CreateBound(c, d),
                Line.CreateBound(d, a)
            });
        }

        static bool JaTemPeitoril(XYZ centro, List<Element> pisosExistentes)
        {
            foreach (Element existente in pisosExistentes)
            {
                BoundingBoxXYZ bb = existente.get_BoundingBox(null);
                if (bb == null) continue;
                XYZ centroExistente = new XYZ((bb.Min.X + bb.Max.X) / 2.0, (bb.Min.Y + bb.Max.Y) / 2.0, (bb.Min.Z + bb.Max.Z) / 2.0);
                // The bounding-box centre sits 1 cm toward Orientation (half of GapExternoPes) and
                // lies inside the slab's thickness. So only floors whose centre stays within 5 cm
                // in 3D count as duplicates.
                if (centroExistente.DistanceTo(centro) < ToleranciaDuplicadoPes)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Une a parede ao piso garantindo que o PEITORIL seja o que corta a parede;
        /// se não for possível, desfaz a junção.
        /// </summary>
        void UnirSemCortarPeitoril(Wall parede, Floor peitoril)
        {
            try
            {
                bool jaUnidos = JoinGeometryUtils.AreElementsJoined(Doc, parede, peitoril);
                if (!jaUnidos)
                {
                    JoinGeometryUtils.JoinGeometry(Doc, parede, peitoril);
                }

                // True means the floor is the cutting element. If it is not, the order is switched
                // once, and a join where the floor still does not cut is undone.
                bool pisoCorta = JoinGeometryUtils.IsCuttingElementInJoin(Doc, peitoril, parede);
                if (!pisoCorta)
                {
                    JoinGeometryUtils.SwitchJoinOrder(Doc, parede, peitoril);
                }

                if (JoinGeometryUtils.AreElementsJoined(Doc, parede, peitoril) &&
                    !JoinGeometryUtils.IsCuttingElementInJoin(Doc, peitoril, parede))
                {
                    JoinGeometryUtils.UnjoinGeometry(Doc, parede, peitoril);
                }
            }
            catch (Exception)
            {
                // Em caso de erro, desfaz a junção se ela chegou a existir.
                try
                {
                    // Join errors are swallowed so that a failed join never turns a created ledge
                    // into a failure.
                    if (JoinGeometryUtils.AreElementsJoined(Doc, parede, peitoril))
                        JoinGeometryUtils.UnjoinGeometry(Doc, parede, peitoril);
                }
                catch (Exception) { }
            }
        }
    }
}
