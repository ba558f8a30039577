// Substituto da API do Revit (RevitAPI.dll): elementos de Autodesk.Revit.DB, .DB.Architecture e .DB.Structure.
// Só no substituto: os elementos que os testes montam (famílias, tipos, instâncias, pisos, vistas) têm construtor público
// (Document) que os põe na lista do documento com um ElementId novo, e têm escrita Name, Category, LevelId e Location.
// Os demais (paredes, níveis, fases, ambientes, vínculos) não têm construtor público, e o que o Revit calcula
// (Width, Elevation, Area, ...) é só leitura, como no Revit.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Element
    {
        private List<Parameter> _parametros = new List<Parameter>();
        private BoundingBoxXYZ _caixa;
        internal ElementId TipoId = ElementId.InvalidElementId;

        public Element(Document document) { document?.Adicionar(this); }

        internal Element(Document document, BuiltInCategory categoria) : this(document)
        {
            if (document != null) Category = Category.GetCategory(document, categoria);
        }

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public Document Document { get; internal set; }
        public string Name { get; set; }
        public Category Category { get; set; }
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public ElementId CreatedPhaseId { get; } = ElementId.InvalidElementId;
        public Location Location { get; set; }

        // Válido enquanto está na lista do documento (Delete e RollBack o tiram).
        public bool IsValidObject => Document != null && Document.Elementos.Contains(this);

        public ElementId GetTypeId() => TipoId;

        // A caixa é a que foi dada com set_BoundingBox (só no substituto); a vista é ignorada.
        public BoundingBoxXYZ get_BoundingBox(View view) => _caixa;
        public void set_BoundingBox(View view, BoundingBoxXYZ boundingBox) => _caixa = boundingBox;

        public Parameter get_Parameter(BuiltInParameter parameterId) => _parametros.FirstOrDefault(p => p.Id == parameterId);
        // Os parâmetros do substituto não têm nome: nenhum é achado pelo nome.
        public Parameter LookupParameter(string name) => null;

        // Só no substituto: dá ao elemento um parâmetro (troca o de mesmo id) e o devolve.
        // value: double (comprimentos em pés), int, string, ElementId, ou null (sem valor).
        public Parameter AddParameter(BuiltInParameter parameterId, object value) => Guardar(new Parameter(parameterId, value));

        public GeometryElement get_Geometry(Options options) => null;
        public GeometryObject GetGeometryObjectFromReference(Reference reference) => null;

        private Parameter Guardar(Parameter parametro)
        {
            _parametros.RemoveAll(p => p.Id == parametro.Id);
            _parametros.Add(parametro);
            return parametro;
        }

        // Cópia rasa com seus próprios parâmetros e Location, posta no destino com id novo.
        internal Element Copiar(Document destino, Transform transform)
        {
            var copia = (Element)MemberwiseClone();
            copia._parametros = _parametros.Select(p => p.Clonar()).ToList();
            copia.Location = Location?.Transformada(transform);
            if (Category != null) copia.Category = Category.GetCategory(destino, Category.BuiltInCategory);
            destino.Adicionar(copia);
            return copia;
        }
    }

    public class ElementType : Element
    {
        public ElementType(Document document) : base(document) { }
        internal ElementType(Document document, BuiltInCategory categoria) : base(document, categoria) { }
    }

    // O substituto não monta camadas: nenhum tipo tem estrutura.
    public class CompoundStructure
    {
        internal CompoundStructure() { }
        public double GetWidth() => 0;
    }

    public class HostObjAttributes : ElementType
    {
        internal HostObjAttributes(Document document, BuiltInCategory categoria) : base(document, categoria) { }

        public CompoundStructure GetCompoundStructure() => null;
    }

    public enum WallKind { Basic = 0 }

    public class WallType : HostObjAttributes
    {
        internal WallType(Document document) : base(document, BuiltInCategory.OST_Walls) { }
        public WallKind Kind { get; } = WallKind.Basic;
    }

    public class FloorType : HostObjAttributes
    {
        public FloorType(Document document) : base(document, BuiltInCategory.OST_Floors) { }
    }

    // Sem valor dado (0), a família não é nem hospedada nem baseada em face.
    public enum FamilyPlacementType { OneLevelBasedHosted = 1, WorkPlaneBased = 4 }

    public class Family : Element
    {
        public Family(Document document) : base(document) { }
        public FamilyPlacementType FamilyPlacementType { get; }
    }

    public class FamilySymbol : ElementType
    {
        public FamilySymbol(Document document) : base(document) { }

        public Family Family { get; set; }
        public bool IsActive { get; set; }

        public void Activate() => IsActive = true;
    }

    public class Instance : Element
    {
        public Instance(Document document) : base(document) { }

        public Transform GetTotalTransform() => Transform.Identity;
    }

    // O tipo (Symbol) é o elemento do documento com o id de GetTypeId().
    public class FamilyInstance : Instance
    {
        public FamilyInstance(Document document) : base(document) { }

        public FamilySymbol Symbol
        {
            get => Document?.GetElement(TipoId) as FamilySymbol;
            set => TipoId = value?.Id ?? ElementId.InvalidElementId;
        }

        public Element Host { get; set; }
        public XYZ FacingOrientation { get; set; } = XYZ.BasisY;
        public XYZ HandOrientation { get; set; } = XYZ.BasisX;
        public bool CanFlipFacing { get; } = true;
        public bool CanFlipHand { get; } = true;

        public bool flipFacing()
        {
            if (!CanFlipFacing) return false;
            FacingOrientation = FacingOrientation.Negate();
            return true;
        }

        public bool flipHand()
        {
            if (!CanFlipHand) return false;
            HandOrientation = HandOrientation.Negate();
            return true;
        }
    }

    public class RevitLinkInstance : Instance
    {
        internal RevitLinkInstance(Document document) : base(document) { }

        public Document GetLinkDocument() => null;
    }

    public class HostObject : Element
    {
        internal HostObject(Document document, BuiltInCategory categoria) : base(document, categoria) { }
    }

    public class Wall : HostObject
    {
        internal Wall(Document document) : base(document, BuiltInCategory.OST_Walls) { }

        public WallType WallType => Document?.GetElement(TipoId) as WallType;

        public double Width { get; }

        // A perpendicular horizontal à esquerda do eixo (lado externo de parede desenhada no sentido horário).
        public XYZ Orientation
        {
            get
            {
                if (!(Location is LocationCurve lc) || lc.Curve == null) return null;
                XYZ tangente = lc.Curve.ComputeDerivatives(0.5, true).BasisX;
                return new XYZ(-tangente.Y, tangente.X, 0).Normalize();
            }
        }
    }

    public class Floor : HostObject
    {
        private SlabShapeEditor _editor;

        public Floor(Document document) : base(document, BuiltInCategory.OST_Floors) { }

        // Além do tipo e do nível, o piso criado ganha os parâmetros que o Revit lhe dá:
        // FLOOR_HEIGHTABOVELEVEL_PARAM (0) e HOST_AREA_COMPUTED (área do contorno, só leitura), e a caixa do contorno.
        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
        {
            var piso = new Floor(document) { TipoId = floorTypeId, LevelId = levelId };
            piso.AddParameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, 0.0);
            piso.AddParameter(BuiltInParameter.HOST_AREA_COMPUTED, Area(profile)).IsReadOnly = true;

            List<XYZ> pontos = profile.SelectMany(loop => loop.SelectMany(c => c.Tessellate())).ToList();
            if (pontos.Count > 0)
                piso.set_BoundingBox(null, new BoundingBoxXYZ
                {
                    Min = new XYZ(pontos.Min(p => p.X), pontos.Min(p => p.Y), pontos.Min(p => p.Z)),
                    Max = new XYZ(pontos.Max(p => p.X), pontos.Max(p => p.Y), pontos.Max(p => p.Z)),
                });
            return piso;
        }

        public SlabShapeEditor GetSlabShapeEditor() => _editor ??= new SlabShapeEditor();

        // Área em planta: a do primeiro contorno menos a dos furos.
        private static double Area(IList<CurveLoop> contornos)
        {
            double total = 0;
            for (int i = 0; i < contornos.Count; i++)
            {
                List<XYZ> p = contornos[i].SelectMany(c => c.Tessellate()).ToList();
                double dobro = 0;
                for (int k = 0; k < p.Count; k++)
                    dobro += p[k].X * p[(k + 1) % p.Count].Y - p[(k + 1) % p.Count].X * p[k].Y;
                total += (i == 0 ? 1 : -1) * System.Math.Abs(dobro) / 2;
            }
            return total;
        }
    }

    // Editar a forma da laje pede o motor geométrico: o editor não tem vértices.
    public class SlabShapeEditor
    {
        internal SlabShapeEditor() { }

        public bool IsEnabled { get; private set; }
        public SlabShapeVertexArray SlabShapeVertices => new SlabShapeVertexArray();

        public void Enable() => IsEnabled = true;
        public void ModifySubElement(SlabShapeVertex vertex, double offset) { }
    }

    public class SlabShapeVertexArray : IEnumerable
    {
        internal SlabShapeVertexArray() { }
        public IEnumerator GetEnumerator() => Enumerable.Empty<SlabShapeVertex>().GetEnumerator();
    }

    public class SlabShapeVertex
    {
        internal SlabShapeVertex() { }
        public XYZ Position => null;
    }

    public class Level : Element
    {
        internal Level(Document document) : base(document, BuiltInCategory.OST_Levels) { }
        public double Elevation { get; }
    }

    public class Phase : Element
    {
        internal Phase(Document document) : base(document) { }
    }

    public class PhaseArray : IEnumerable
    {
        private readonly List<Phase> _fases;
        internal PhaseArray(IEnumerable<Phase> fases) { _fases = fases.ToList(); }
        public IEnumerator GetEnumerator() => _fases.GetEnumerator();
    }

    public class View : Element
    {
        public View(Document document) : base(document) { }
        public Level GenLevel { get; }
    }

    public class View3D : View
    {
        public View3D(Document document) : base(document) { }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId) =>
            new View3D(document) { TipoId = viewFamilyTypeId };
    }

    public enum PlanViewPlane { CutPlane = 1 }

    // Sem nível nem deslocamento: GetLevelId dá InvalidElementId e GetOffset, 0.
    public class PlanViewRange
    {
        internal PlanViewRange() { }

        public ElementId GetLevelId(PlanViewPlane planViewPlane) => ElementId.InvalidElementId;
        public double GetOffset(PlanViewPlane planViewPlane) => 0.0;
    }

    public class ViewPlan : View
    {
        private readonly PlanViewRange _faixa = new PlanViewRange();
        internal ViewPlan(Document document) : base(document) { }
        public PlanViewRange GetViewRange() => _faixa;
    }

    public enum ViewFamily { ThreeDimensional }

    public class ViewFamilyType : ElementType
    {
        internal ViewFamilyType(Document document) : base(document) { }
        public ViewFamily ViewFamily { get; }
    }

    public class SpatialElement : Element
    {
        internal SpatialElement(Document document, BuiltInCategory categoria) : base(document, categoria) { }

        // O nível é o elemento do documento com o id de LevelId.
        public Level Level => Document?.GetElement(LevelId) as Level;

        public double Area { get; }
    }

    // Construtor público só no substituto.
    public class BoundarySegment
    {
        public ElementId ElementId { get; } = ElementId.InvalidElementId;
        public ElementId LinkElementId { get; } = ElementId.InvalidElementId;
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        internal Room(Document document) : base(document, BuiltInCategory.OST_Rooms) { }

        // Saber se o ponto está no ambiente pede a geometria do Revit: sempre false.
        public bool IsPointInRoom(XYZ point) => false;
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural }
}
