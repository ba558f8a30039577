// Substituto da API do Revit (RevitAPI.dll): núcleo de Autodesk.Revit.DB (documento, ids, parâmetros, coletor, transação, unidades).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>
    {
        public ElementId(long id) { Value = id; }

        public long Value { get; }

        public static ElementId InvalidElementId { get; } = new ElementId(-1);

        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();

        public static bool operator ==(ElementId left, ElementId right) => left is null ? right is null : left.Equals(right);
        public static bool operator !=(ElementId left, ElementId right) => !(left == right);
    }

    // O documento guarda seus elementos numa lista. Construtor público só no substituto: new Document().
    public class Document
    {
        // O "disco" do substituto: documentos gravados com SaveAs, pelo caminho completo.
        internal static readonly Dictionary<string, Document> Disco = new Dictionary<string, Document>(StringComparer.OrdinalIgnoreCase);

        internal readonly List<Element> Elementos = new List<Element>();
        internal Transaction TransacaoAberta;
        private readonly Dictionary<BuiltInCategory, Category> _categorias = new Dictionary<BuiltInCategory, Category>();
        private long _proximoId = 1;

        public Document() { Create = new Autodesk.Revit.Creation.Document(this); }

        public Autodesk.Revit.Creation.Document Create { get; }
        public string PathName { get; private set; } = "";

        // Sem a interface do Revit não há vista aberta: null.
        public View ActiveView { get; }

        public PhaseArray Phases => new PhaseArray(Elementos.OfType<Phase>());

        public Element GetElement(ElementId id) => id == null ? null : Elementos.FirstOrDefault(e => e.Id == id);

        /// <summary>
        /// In this stub only the one element is deleted and no open transaction is needed. Revit
        /// throws ModificationOutsideTransactionException outside a transaction, and it also
        /// deletes dependent elements and returns their ids.
        /// </summary>
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            var apagados = new List<ElementId>();
            Element elemento = GetElement(elementId);
            if (elemento != null && Elementos.Remove(elemento)) apagados.Add(elementId);
            return apagados;
        }

        /// <summary>
        /// Does nothing in this stub; in Revit it updates the model's geometry and derived data
        /// after changes.
        /// </summary>
        public void Regenerate() { }

        public void SaveAs(string filepath)
        {
            PathName = Path.GetFullPath(filepath);
            Disco[PathName] = this;
        }

        /// <summary>
        /// Ignores saveModified and always returns true without closing anything, unlike Revit,
        /// which closes the document and, given true, saves modifications first.
        /// </summary>
        public bool Close(bool saveModified) => true;

        internal void Adicionar(Element elemento)
        {
            elemento.Id = new ElementId(_proximoId++);
            elemento.Document = this;
            Elementos.Add(elemento);
        }

        internal Category Categoria(BuiltInCategory categoria)
        {
            if (!_categorias.TryGetValue(categoria, out Category c))
                _categorias[categoria] = c = new Category(categoria);
            return c;
        }

        internal void ExigirTransacao()
        {
            if (TransacaoAberta == null)
                throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException(
                    "Attempt to modify the model outside of transaction.");
        }
    }

    public class Category
    {
        internal Category(BuiltInCategory categoria) { BuiltInCategory = categoria; }

        public BuiltInCategory BuiltInCategory { get; }

        public static Category GetCategory(Document document, BuiltInCategory categoryId) => document.Categoria(categoryId);
    }

    public enum BuiltInCategory
    {
        OST_Walls = -2000011,
        OST_Windows = -2000014,
        OST_Doors = -2000023,
        OST_Floors = -2000032,
        OST_Roofs = -2000035,
        OST_Ceilings = -2000038,
        OST_Rooms = -2000160,
        OST_Levels = -2000240,
        OST_LightingFixtures = -2001120,
    }

    // DoorCommand procura alguns destes pelo nome (Enum.TryParse): os nomes são os do Revit.
    public enum BuiltInParameter
    {
        SYMBOL_NAME_PARAM,
        ALL_MODEL_TYPE_NAME,
        FAMILY_WIDTH_PARAM,
        FAMILY_ROUGH_WIDTH_PARAM,
        DOOR_WIDTH,
        WALL_BASE_CONSTRAINT,
        INSTANCE_SILL_HEIGHT_PARAM,
        INSTANCE_ELEVATION_PARAM,
        HOST_AREA_COMPUTED,
        FLOOR_HEIGHTABOVELEVEL_PARAM,
        ROOM_NAME,
    }

    // Um parâmetro guarda o valor que recebe: double, int, string ou ElementId (null: sem valor).
    // Para dar um parâmetro a um elemento (só no substituto): elemento.AddParameter(BuiltInParameter.X, valor);
    // IsReadOnly tem escrita aqui.
    public class Parameter
    {
        internal Parameter(BuiltInParameter id, object valor)
        {
            Id = id; Valor = valor;
        }

        internal BuiltInParameter Id { get; }
        internal object Valor { get; private set; }

        public bool HasValue => Valor != null;
        public bool IsReadOnly { get; set; }

        public double AsDouble() => Valor is double d ? d : Valor is int i ? i : 0.0;
        public string AsString() => Valor as string;
        public ElementId AsElementId() => Valor as ElementId ?? ElementId.InvalidElementId;

        /// <summary>
        /// Stores the value even with no open transaction, whereas Revit throws
        /// ModificationOutsideTransactionException when a parameter is set outside a transaction.
        /// </summary>
        public bool Set(double value) => Guardar(value);
        public bool Set(int value) => Guardar(value);

        private bool Guardar(object valor)
        {
            if (IsReadOnly)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
            Valor = valor;
            return true;
        }

        internal Parameter Clonar() => (Parameter)MemberwiseClone();
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

    // Start registra a transação como a aberta do documento; Commit, RollBack e Dispose a tiram.
    // RollBack devolve ao documento a lista de elementos que ele tinha no Start (valores de parâmetros não voltam).
    public class Transaction : IDisposable
    {
        private readonly Document _documento;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private List<Element> _elementosNoInicio;

        /// <summary>
        /// The name is dropped in this stub; in Revit it is the label shown for the change in the
        /// undo list.
        /// </summary>
        public Transaction(Document document, string name) { _documento = document; }

        public bool HasStarted() => _status == TransactionStatus.Started;

        public TransactionStatus Start()
        {
            if (HasStarted() || _documento.TransacaoAberta != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException(
                    "Starting a new transaction is not permitted. It could be because another transaction already started and has not been completed yet.");
            _documento.TransacaoAberta = this;
            _elementosNoInicio = _documento.Elementos.ToList();
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => Terminar(TransactionStatus.Committed);

        public TransactionStatus RollBack()
        {
            if (HasStarted())
            {
                _documento.Elementos.Clear();
                _documento.Elementos.AddRange(_elementosNoInicio);
            }
            return Terminar(TransactionStatus.RolledBack);
        }

        public void Dispose()
        {
            if (HasStarted()) RollBack();
        }

        private TransactionStatus Terminar(TransactionStatus status)
        {
            if (!HasStarted())
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started yet.");
            _documento.TransacaoAberta = null;
            _elementosNoInicio = null;
            return _status = status;
        }
    }

    // Filtra a lista do documento. Com a vista, não filtra pela vista: devolve o documento todo.
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document _documento;
        private readonly List<Func<Element, bool>> _filtros = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document) { _documento = document; }
        public FilteredElementCollector(Document document, ElementId viewId) : this(document) { }

        public FilteredElementCollector OfClass(Type type) => Filtrar(type.IsInstanceOfType);
        public FilteredElementCollector OfCategory(BuiltInCategory category) =>
            Filtrar(e => e.Category != null && e.Category.BuiltInCategory == category);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Filtrar(filter.Passa);
        public FilteredElementCollector WhereElementIsElementType() => Filtrar(e => e is ElementType);
        public FilteredElementCollector WhereElementIsNotElementType() => Filtrar(e => !(e is ElementType));

        /// <summary>
        /// A collector with no filter enumerates the whole document here, whereas Revit throws if a
        /// collector is iterated before any filter has been applied.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() =>
            _documento.Elementos.Where(e => _filtros.All(f => f(e))).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private FilteredElementCollector Filtrar(Func<Element, bool> filtro)
        {
            _filtros.Add(filtro);
            return this;
        }
    }

    public abstract class ElementFilter
    {
        internal ElementFilter() { }
        internal abstract bool Passa(Element elemento);
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<BuiltInCategory> _categorias;

        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { _categorias = new HashSet<BuiltInCategory>(categories); }

        internal override bool Passa(Element elemento) =>
            elemento.Category != null && _categorias.Contains(elemento.Category.BuiltInCategory);
    }

    public class CopyPasteOptions
    {
        public CopyPasteOptions() { }
    }

    public static class ElementTransformUtils
    {
        // Cada elemento vira uma cópia (com seus próprios parâmetros e Location levado pela transformação)
        // no documento de destino, com id novo. O destino precisa de uma transação aberta.
        public static ICollection<ElementId> CopyElements(Document sourceDocument, ICollection<ElementId> elementsToCopy,
            Document destinationDocument, Transform transform, CopyPasteOptions options)
        {
            destinationDocument.ExigirTransacao();
            var novos = new List<ElementId>();
            foreach (ElementId id in elementsToCopy)
            {
                Element original = sourceDocument.GetElement(id);
                if (original == null)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Some of the elements cannot be copied, because they do not belong to the source document.");
                novos.Add(original.Copiar(destinationDocument, transform ?? Transform.Identity).Id);
            }
            return novos;
        }
    }

    public class ElementSet
    {
        public ElementSet() { }
    }

    public class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId; }

        public string TypeId { get; }

        public override bool Equals(object obj) => obj is ForgeTypeId outro && outro.TypeId == TypeId;
        public override int GetHashCode() => TypeId?.GetHashCode() ?? 0;
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Centimeters => new ForgeTypeId("autodesk.unit.unit:centimeters-1.0.1");
    }

    // Unidade interna do Revit: pés (1 pé = 30,48 cm).
    public static class UnitUtils
    {
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / PorPe(unitTypeId);
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * PorPe(unitTypeId);

        /// <summary>
        /// Only centimeters are recognized, and any other unit throws here, while Revit converts
        /// every valid unit type.
        /// </summary>
        private static double PorPe(ForgeTypeId unidade)
        {
            if (Equals(unidade, UnitTypeId.Centimeters)) return 30.48;
            throw new Autodesk.Revit.Exceptions.ArgumentException("The given unitTypeId is not a valid Revit unit identifier.");
        }
    }
}
