// Substituto da API do Revit (RevitAPI.dll): geometria de Autodesk.Revit.DB. Pontos, curvas e transformações calculam de verdade (em pés);
// o que pede o motor geométrico do Revit (sólidos, faces, raios) dá a resposta vazia.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DistanceTo(XYZ source) => (this - source).GetLength();
        public double DotProduct(XYZ source) => X * source.X + Y * source.Y + Z * source.Z;
        public XYZ CrossProduct(XYZ source) =>
            new XYZ(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);
        public XYZ Multiply(double value) => new XYZ(X * value, Y * value, Z * value);
        public XYZ Negate() => new XYZ(-X, -Y, -Z);

        // Vetor nulo continua nulo.
        public XYZ Normalize()
        {
            double comprimento = GetLength();
            return comprimento < 1e-12 ? Zero : Multiply(1.0 / comprimento);
        }

        public static XYZ operator +(XYZ left, XYZ right) => new XYZ(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
        public static XYZ operator -(XYZ left, XYZ right) => new XYZ(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
        public static XYZ operator *(XYZ left, double value) => left.Multiply(value);
    }

    public class Transform
    {
        internal Transform(XYZ origin, XYZ basisX, XYZ basisY, XYZ basisZ)
        {
            Origin = origin; BasisX = basisX; BasisY = basisY; BasisZ = basisZ;
        }

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }

        public static Transform Identity => CreateTranslation(XYZ.Zero);

        public static Transform CreateTranslation(XYZ vector) => new Transform(vector, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        public XYZ OfVector(XYZ vec) => BasisX * vec.X + BasisY * vec.Y + BasisZ * vec.Z;
        public XYZ OfPoint(XYZ point) => Origin + OfVector(point);
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
    }

    public class GeometryObject
    {
        internal GeometryObject() { }
    }

    // Parâmetro bruto: reta de 0 ao comprimento; arco, o ângulo em radianos. Normalizado: 0 a 1 entre as pontas.
    public abstract class Curve : GeometryObject
    {
        internal Curve() { }

        internal abstract double ParametroInicial { get; }
        internal abstract double ParametroFinal { get; }
        internal abstract XYZ Ponto(double bruto);
        internal abstract XYZ Derivada(double bruto, int ordem);
        internal abstract Curve Transformada(Transform transform);
        internal abstract Curve Invertida();

        /// <summary>
        /// Always true in this stub, because every curve here comes from a bound constructor; in
        /// Revit an unbound curve, such as one from Line.CreateUnbound, reports false.
        /// </summary>
        public bool IsBound => true;

        public double GetEndParameter(int index) => index == 0 ? ParametroInicial : ParametroFinal;
        public XYZ GetEndPoint(int index) => Ponto(GetEndParameter(index));

        public XYZ Evaluate(double parameter, bool normalized) => Ponto(Bruto(parameter, normalized));

        // Origin: o ponto; BasisX, BasisY: 1ª e 2ª derivadas (em relação ao parâmetro bruto); BasisZ: BasisX x BasisY.
        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            double t = Bruto(parameter, normalized);
            XYZ d1 = Derivada(t, 1), d2 = Derivada(t, 2);
            return new Transform(Ponto(t), d1, d2, d1.CrossProduct(d2));
        }

        public virtual IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };

        public Curve CreateReversed() => Invertida();
        public Curve CreateTransformed(Transform transform) => Transformada(transform);

        private double Bruto(double parameter, bool normalized) =>
            normalized ? ParametroInicial + parameter * (ParametroFinal - ParametroInicial) : parameter;
    }

    public class Line : Curve
    {
        // Tolerância de curva curta do Revit (Application.ShortCurveTolerance), em pés.
        private const double ToleranciaCurvaCurta = 0.00256;
        private readonly XYZ _inicio, _fim;

        private Line(XYZ inicio, XYZ fim) { _inicio = inicio; _fim = fim; }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1.DistanceTo(endpoint2) < ToleranciaCurvaCurta)
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance.");
            return new Line(endpoint1, endpoint2);
        }

        public XYZ Direction => (_fim - _inicio).Normalize();

        internal override double ParametroInicial => 0;
        internal override double ParametroFinal => _inicio.DistanceTo(_fim);
        internal override XYZ Ponto(double bruto) => _inicio + Direction * bruto;
        internal override XYZ Derivada(double bruto, int ordem) => ordem == 1 ? Direction : XYZ.Zero;
        internal override Curve Transformada(Transform transform) => new Line(transform.OfPoint(_inicio), transform.OfPoint(_fim));
        internal override Curve Invertida() => new Line(_fim, _inicio);
    }

    // Arco no sentido anti-horário em torno de XDirection x YDirection.
    public class Arc : Curve
    {
        private readonly double _anguloInicial, _anguloFinal;

        private Arc(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            Center = center; Radius = radius; XDirection = xAxis; YDirection = yAxis;
            _anguloInicial = startAngle; _anguloFinal = endAngle;
        }

        /// <summary>
        /// This stub only normalizes the axes and checks nothing else. Revit requires unit-length,
        /// orthogonal axes and throws on other input, so a skewed pair accepted here fails there.
        /// </summary>
        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis) =>
            new Arc(center, radius, startAngle, endAngle, xAxis.Normalize(), yAxis.Normalize());

        public XYZ Center { get; }
        public double Radius { get; }
        public XYZ XDirection { get; }
        public XYZ YDirection { get; }

        internal override double ParametroInicial => _anguloInicial;
        internal override double ParametroFinal => _anguloFinal;

        internal override XYZ Ponto(double bruto) =>
            Center + (XDirection * Math.Cos(bruto) + YDirection * Math.Sin(bruto)) * Radius;

        // Derivada de ordem n de cos e sen: deslocar o ângulo de n * 90°.
        internal override XYZ Derivada(double bruto, int ordem) =>
            (XDirection * Math.Cos(bruto + ordem * Math.PI / 2) + YDirection * Math.Sin(bruto + ordem * Math.PI / 2)) * Radius;

        /// <summary>
        /// This stub tessellates in fixed 5° steps, with at least two: a 90° arc gives ceil(18) =
        /// 18 parts and 19 points. Revit instead chooses the points by its own tolerance.
        /// </summary>
        public override IList<XYZ> Tessellate()
        {
            int partes = Math.Max(2, (int)Math.Ceiling(Math.Abs(_anguloFinal - _anguloInicial) / (Math.PI / 36)));
            return Enumerable.Range(0, partes + 1)
                .Select(i => Ponto(_anguloInicial + (_anguloFinal - _anguloInicial) * i / partes))
                .ToList();
        }

        internal override Curve Transformada(Transform transform) =>
            new Arc(transform.OfPoint(Center), Radius, _anguloInicial, _anguloFinal,
                transform.OfVector(XDirection), transform.OfVector(YDirection));

        // Mesmo traço percorrido ao contrário: YDirection trocado de sinal e ângulos -fim..-início.
        internal override Curve Invertida() =>
            new Arc(Center, Radius, -_anguloFinal, -_anguloInicial, XDirection, YDirection.Negate());
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curvas = new List<Curve>();

        public CurveLoop() { }

        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            foreach (Curve curva in curves) loop.Append(curva);
            return loop;
        }

        public static CurveLoop CreateViaTransform(CurveLoop loop, Transform transform) =>
            Create(loop.Select(c => c.CreateTransformed(transform)).ToList());

        /// <summary>
        /// The curve is appended with no check here. Revit's CurveLoop rejects a curve that is not
        /// contiguous with the loop's last curve, so an open or disordered loop built here would
        /// throw there.
        /// </summary>
        public void Append(Curve curve) => _curvas.Add(curve);

        public IEnumerator<Curve> GetEnumerator() => _curvas.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Location
    {
        internal Location() { }
        internal virtual Location Transformada(Transform transform) => new Location();
    }

    // Construtor público só no substituto (no Revit o Location vem do elemento).
    public class LocationPoint : Location
    {
        public LocationPoint(XYZ point) { Point = point; }
        public XYZ Point { get; set; }
        internal override Location Transformada(Transform transform) => new LocationPoint(transform.OfPoint(Point));
    }

    // Construtor público só no substituto.
    public class LocationCurve : Location
    {
        public LocationCurve(Curve curve) { Curve = curve; }
        public Curve Curve { get; set; }
        internal override Location Transformada(Transform transform) => new LocationCurve(Curve.CreateTransformed(transform));
    }

    public class Reference
    {
        internal Reference() { }

        /// <summary>
        /// It has no setter and no initializer, so it is always null in this stub, unlike Revit,
        /// where it holds the id of the referenced element.
        /// </summary>
        public ElementId ElementId { get; }
        public ElementId LinkedElementId => ElementId.InvalidElementId;
        public XYZ GlobalPoint => null;
    }

    public class Options
    {
        public bool ComputeReferences { get; set; }
    }

    // Sólidos e faces só existem com o motor geométrico do Revit: o substituto nunca os produz.
    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        internal GeometryElement() { }
        public IEnumerator<GeometryObject> GetEnumerator() => Enumerable.Empty<GeometryObject>().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Solid : GeometryObject
    {
        internal Solid() { }
        public FaceArray Faces => new FaceArray();
    }

    public class FaceArray : IEnumerable
    {
        internal FaceArray() { }
        public IEnumerator GetEnumerator() => Enumerable.Empty<Face>().GetEnumerator();
    }

    public abstract class Face : GeometryObject
    {
        internal Face() { }
        public Reference Reference => null;
        public IntersectionResult Project(XYZ point) => null;
    }

    public class PlanarFace : Face
    {
        internal PlanarFace() { }
        public XYZ FaceNormal => null;
        public XYZ Origin => null;
    }

    public class IntersectionResult
    {
        internal IntersectionResult() { }
        public XYZ XYZPoint => null;
    }

    public enum FindReferenceTarget { Face = 4 }

    // Os raios pedem o motor geométrico do Revit: FindNearest não acha nada.
    public class ReferenceIntersector
    {
        public ReferenceIntersector(ElementFilter filter, FindReferenceTarget targetType, View3D view3d) { }

        public bool FindReferencesInRevitLinks { get; set; }

        public ReferenceWithContext FindNearest(XYZ origin, XYZ direction) => null;
    }

    public class ReferenceWithContext
    {
        internal ReferenceWithContext() { }
        public double Proximity => 0;
        public Reference GetReference() => null;
    }

    public enum ShellLayerType { Exterior, Interior }

    public static class HostObjectUtils
    {
        /// <summary>
        /// Always an empty list here, while Revit returns the references to the host's exterior or
        /// interior side faces.
        /// </summary>
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType shellLayerType) => new List<Reference>();
    }

    public static class JoinGeometryUtils
    {
        /// <summary>
        /// None of these methods joins anything in this stub: AreElementsJoined stays false even
        /// after JoinGeometry, whereas Revit records the join.
        /// </summary>
        public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement) => false;
        public static void JoinGeometry(Document document, Element firstElement, Element secondElement) { }
        public static void UnjoinGeometry(Document document, Element firstElement, Element secondElement) { }
        public static bool IsCuttingElementInJoin(Document document, Element firstElement, Element secondElement) => false;
        public static void SwitchJoinOrder(Document document, Element firstElement, Element secondElement) { }
    }
}
