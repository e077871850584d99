/*
 * Holds an exception carrying a status and a code for /api error responses, and the settings
 * object that Config stores under the "ajustes" key of config.json.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Web;

namespace RalleNo;

/// <summary>Error con estado y código para las respuestas de /api.</summary>
public sealed class ErrorLocal : Exception
{
    public int Estado { get; }
    public string Codigo { get; }
    /// <summary>
    /// The message becomes Exception.Message; status and code are set once here and are read-only
    /// afterwards.
    /// </summary>
    public ErrorLocal(int estado, string codigo, string mensaje) : base(mensaje)
    {
        Estado = estado;
        Codigo = codigo;
    }
}

/// <summary>Ajustes de la app guardados en config.json.</summary>
public sealed class Ajustes
{
    /// <summary>
    /// The JSON names are the stored keys. A key missing from config.json keeps the default given
    /// here.
    /// </summary>
    [JsonPropertyName("tema")]            public string Tema { get; set; } = "claro";
    [JsonPropertyName("idioma")]          public string Idioma { get; set; } = "en";
    [JsonPropertyName("motor")]           public string Motor { get; set; } = "corona";
    [JsonPropertyName("orden")]           public string Orden { get; set; } = "nuevos";
    [JsonPropertyName("paso")]            public int Paso { get; set; } = 3;
    /// <summary>
    /// The default comes from ReduceTexturas.LadoMaxSketchUp, so changing that constant changes
    /// what a new config.json stores.
    /// </summary>
    [JsonPropertyName("sketchup_texturas")] public int SketchupTexturas { get; set; } = ReduceTexturas.LadoMaxSketchUp;
    [JsonPropertyName("sketchup_ligero")] public bool SketchupLigero { get; set; } = true;
}
