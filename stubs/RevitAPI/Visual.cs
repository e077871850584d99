// Sustituto en memoria de RevitAPI: Autodesk.Revit.DB.Visual (recursos de aspecto) y
// Autodesk.Revit.ApplicationServices. Solo lo que usan 003_Obradex y stubs/Anfitrion.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB.Visual
{
    public enum AssetType { Appearance }

    public class AssetProperty
    {
        public AssetProperty(string nombre) { Name = nombre; }
        public string Name { get; }
        internal virtual AssetProperty Copia() => new AssetProperty(Name);
    }

    public class AssetPropertyDouble : AssetProperty
    {
        public AssetPropertyDouble(string nombre) : base(nombre) { }
        public double Value { get; set; }
        internal override AssetProperty Copia() => new AssetPropertyDouble(Name) { Value = Value };
    }

    public class AssetPropertyDoubleArray4d : AssetProperty
    {
        private Color color;
        public AssetPropertyDoubleArray4d(string nombre) : base(nombre) { }
        public void SetValueAsColor(Color c) { color = c; }
        public Color GetValueAsColor() => color;
        internal override AssetProperty Copia() => new AssetPropertyDoubleArray4d(Name) { color = color };
    }

    /// <summary>Un recurso: un nombre y sus propiedades.</summary>
    public class Asset
    {
        private readonly List<AssetProperty> propiedades;

        public Asset(string nombre, params AssetProperty[] propiedades)
        {
            Name = nombre;
            this.propiedades = propiedades.ToList();
        }

        public string Name { get; }
        public AssetProperty FindByName(string nombre) => propiedades.FirstOrDefault(p => p.Name == nombre);
        internal Asset Copia(string nombre) => new Asset(nombre, propiedades.Select(p => p.Copia()).ToArray());
    }

    public class AppearanceAssetEditScope : IDisposable
    {
        private readonly Document doc;
        public AppearanceAssetEditScope(Document doc) { this.doc = doc; }
        public Asset Start(ElementId id) => ((AppearanceAssetElement)doc.GetElement(id)).GetRenderingAsset();
        public void Commit(bool forget) { }
        public void Dispose() { }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        public string VersionNumber { get; set; } = "";
        public string VersionBuild { get; set; } = "";
    }

    public class Application
    {
        public double ShortCurveTolerance { get; set; }
        /// <summary>Los recursos de aspecto de la librería (los pone el anfitrión).</summary>
        public List<Asset> Recursos { get; } = new List<Asset>();
        public IList<Asset> GetAssets(AssetType tipo) => Recursos;
    }
}
