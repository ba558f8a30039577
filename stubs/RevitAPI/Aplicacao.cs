// Substituto da API do Revit (RevitAPI.dll): Autodesk.Revit.ApplicationServices, .Creation, .Attributes e .Exceptions.
using System;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.ApplicationServices
{
    // Construtor público e escrita de DefaultProjectTemplate só no substituto.
    public class Application
    {
        public string DefaultProjectTemplate { get; set; } = "";

        // Abre do "disco" do substituto: os documentos gravados com Document.SaveAs.
        public Document OpenDocumentFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The fileName to be opened is empty.");
            if (!Document.Disco.TryGetValue(Path.GetFullPath(fileName), out Document documento))
                throw new Autodesk.Revit.Exceptions.FileNotFoundException("The fileName to be opened doesn't exist.");
            return documento;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    // A instância criada entra no documento com Symbol, Host, LocationPoint, LevelId e a categoria do tipo.
    // Numa parede reta, FacingOrientation é a Orientation da parede e HandOrientation a direção do eixo.
    public class Document
    {
        private readonly Autodesk.Revit.DB.Document _documento;

        internal Document(Autodesk.Revit.DB.Document document) { _documento = document; }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType) =>
            Criar(location, symbol, host, level?.Id);

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, StructuralType structuralType) =>
            Criar(location, symbol, host, null);

        public FamilyInstance NewFamilyInstance(Reference reference, XYZ location, XYZ referenceDirection, FamilySymbol symbol)
        {
            FamilyInstance instancia = Criar(location, symbol, _documento.GetElement(reference.ElementId), null);
            instancia.HandOrientation = referenceDirection;
            return instancia;
        }

        private FamilyInstance Criar(XYZ ponto, FamilySymbol tipo, Element hospedeiro, ElementId nivel)
        {
            var instancia = new FamilyInstance(_documento)
            {
                Symbol = tipo,
                Host = hospedeiro,
                Location = new LocationPoint(ponto),
                LevelId = nivel ?? hospedeiro?.LevelId ?? ElementId.InvalidElementId,
                Category = tipo.Category,
            };
            if (hospedeiro is Wall parede && (parede.Location as LocationCurve)?.Curve is Line eixo)
            {
                instancia.FacingOrientation = parede.Orientation;
                instancia.HandOrientation = eixo.Direction;
            }
            return instancia;
        }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual = 1, ReadOnly = 2 }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        /// <summary>
        /// The mode argument is dropped in this stub, while Revit's attribute keeps it in a Mode
        /// property.
        /// </summary>
        public TransactionAttribute(TransactionMode mode) { }
    }

    public enum RegenerationOption { Manual = 1 }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute
    {
        /// <summary>
        /// The option argument is dropped here, unlike Revit, whose attribute exposes it as Option.
        /// </summary>
        public RegenerationAttribute(RegenerationOption option) { }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : Exception
    {
        public ApplicationException(string message) : base(message) { }
    }

    public class ArgumentException : ApplicationException
    {
        public ArgumentException(string message) : base(message) { }
    }

    public class ArgumentsInconsistentException : ArgumentException
    {
        public ArgumentsInconsistentException(string message) : base(message) { }
    }

    public class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }

    public class ModificationOutsideTransactionException : InvalidOperationException
    {
        public ModificationOutsideTransactionException(string message) : base(message) { }
    }

    // O que o Revit lança quando o usuário aperta Esc numa seleção.
    public class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException(string message) : base(message) { }
    }

    public class IOException : ApplicationException
    {
        public IOException(string message) : base(message) { }
    }

    public class FileNotFoundException : IOException
    {
        public FileNotFoundException(string message) : base(message) { }
    }
}
