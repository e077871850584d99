// Un lector y un escritor de JSON mínimos, sin dependencias ajenas.
// Los mensajes con los que trabaja el plugin son pequeños y planos
// (cadenas, números, booleanos y listas de una sola profundidad), así que
// con esto sobra.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Obradex
{
    /// <summary>
    /// Turns dictionaries, sequences, strings, numbers, booleans and null into JSON text, recursing
    /// through Esc, with Cad doing the string escaping. Reading handles only one flat object:
    /// LeeObjetoPlano walks the text with a single index passed by reference through Blancos,
    /// Cadena, Valor and Salta, and each helper moves it past what it consumes. Scalar values come
    /// back as raw text, nested objects and arrays are skipped, and malformed input makes the
    /// reader return null instead of throwing.
    /// </summary>
    internal static class Json
    {
        /// <summary>
        /// Invariant culture, so numbers are always written with a dot decimal separator whatever
        /// the machine locale.
        /// </summary>
        static CultureInfo NF = CultureInfo.InvariantCulture;

        // ---- escritura -----------------------------------------------------

        /// <summary>JSON a partir de dict/lista/cadena/número/booleano/nulo.</summary>
        public static string Escribe(object o)
        {
            StringBuilder sb = new StringBuilder();
            Esc(sb, o);
            return sb.ToString();
        }

        /// <summary>
        /// The order of the tests matters. Strings are caught before IEnumerable, because a string
        /// would otherwise be written as an array of chars. Dictionaries are caught before
        /// IEnumerable so they become objects. Anything not recognised is written as its ToString
        /// text in quotes.
        /// </summary>
        static void Esc(StringBuilder sb, object o)
        {
            if (o == null) { sb.Append("null"); return; }
            string s = o as string;
            if (s != null) { Cad(sb, s); return; }
            if (o is bool) { sb.Append((bool)o ? "true" : "false"); return; }
            if (o is int || o is long || o is short || o is byte) { sb.Append(Convert.ToString(o, NF)); return; }
            // NaN and infinities have no JSON form, so they become null. The "R" format keeps full
            // round-trip precision, so 0.1 is written as 0.1.
            if (o is double) { double d = (double)o; sb.Append((double.IsNaN(d) || double.IsInfinity(d)) ? "null" : d.ToString("R", NF)); return; }
            if (o is float) { float f = (float)o; sb.Append((float.IsNaN(f) || float.IsInfinity(f)) ? "null" : f.ToString("R", NF)); return; }
            // Only dictionaries that implement IDictionary<string, object> take this branch; other
            // dictionary types fall through to the IEnumerable branch and come out as an array.
            IDictionary<string, object> d2 = o as IDictionary<string, object>;
            if (d2 != null)
            {
                sb.Append('{'); bool primero = true;
                foreach (KeyValuePair<string, object> kv in d2)
                {
                    // A comma is written before every entry except the first.
                    if (!primero) sb.Append(','); primero = false;
                    Cad(sb, kv.Key); sb.Append(':'); Esc(sb, kv.Value);
                }
                sb.Append('}');
                return;
            }
            IEnumerable en = o as IEnumerable;
            if (en != null)
            {
                sb.Append('['); bool primero = true;
                foreach (object x in en) { if (!primero) sb.Append(','); primero = false; Esc(sb, x); }
                sb.Append(']');
                return;
            }
            Cad(sb, o.ToString());
        }

        static void Cad(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ---- lectura: solo hace falta lo que manda el cargador -------------

        /// <summary>
        /// Pares clave/valor de un objeto plano {"a":1,...}. Los valores se
        /// devuelven como cadena tal cual y el que llama convierte lo suyo; los
        /// valores anidados se omiten. Nulo si no es un objeto o no se entiende.
        /// </summary>
        public static Dictionary<string, string> LeeObjetoPlano(string t)
        {
            // The catch turns any FormatException, index error or hex conversion error from the
            // helpers into a null result.
            try
            {
                int i = 0;
                var r = new Dictionary<string, string>();
                Blancos(t, ref i);
                if (i >= t.Length || t[i] != '{') return null;
                i++;
                Blancos(t, ref i);
                // "{}" gives an empty dictionary.
                if (i < t.Length && t[i] == '}') return r;
                while (true)
                {
                    Blancos(t, ref i);
                    string k = Cadena(t, ref i);
                    Blancos(t, ref i);
                    if (i >= t.Length || t[i] != ':') return null;
                    i++;
                    Blancos(t, ref i);
                    string v = Valor(t, ref i);
                    // Keys whose value is null or nested are left out. A repeated key keeps its
                    // last value.
                    if (v != null) r[k] = v;
                    Blancos(t, ref i);
                    if (i >= t.Length) return null;
                    if (t[i] == ',') { i++; continue; }
                    break;
                }
                // The loop only breaks on a character that is not a comma, so the object must
                // close here. Text after the closing brace is not checked.
                if (t[i] == '}') return r;
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Also skips U+FEFF, so text that begins with a byte order mark still parses.
        /// </summary>
        static void Blancos(string t, ref int i)
        {
            while (i < t.Length && (t[i] == ' ' || t[i] == '\t' || t[i] == '\n' || t[i] == '\r' || t[i] == 0xFEFF)) i++;
        }

        /// <summary>
        /// Expects i on the opening quote and leaves it just past the closing quote. Escapes not
        /// listed, such as \" or \/, append the escaped character itself.
        /// </summary>
        static string Cadena(string t, ref int i)
        {
            if (i >= t.Length || t[i] != '"') throw new FormatException();
            i++;
            StringBuilder sb = new StringBuilder();
            while (i < t.Length)
            {
                char c = t[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= t.Length) break;
                char e = t[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 > t.Length) throw new FormatException();
                        sb.Append((char)Convert.ToInt32(t.Substring(i, 4), 16));
                        i += 4;
                        break;
                    default: sb.Append(e); break;
                }
            }
            throw new FormatException();
        }

        // Cadena, número, true/false/null como texto; los objetos y listas no
        // interesan nunca al cargador y se saltan enteros.
        static string Valor(string t, ref int i)
        {
            if (i >= t.Length) throw new FormatException();
            char c = t[i];
            if (c == '"') return Cadena(t, ref i);
            // Salta consumes the whole nested value, so the caller resumes at the following comma
            // or brace.
            if (c == '{' || c == '[') { Salta(t, ref i); return null; }
            int ini = i;
            while (i < t.Length && t[i] != ',' && t[i] != '}' && t[i] != ']' && t[i] != ' ' && t[i] != '\n' && t[i] != '\r' && t[i] != '\t') i++;
            string v = t.Substring(ini, i - ini);
            // A literal null becomes C# null, so the caller leaves that key out.
            return v == "null" ? null : v;
        }

        /// <summary>
        /// Counts brace and bracket depth, ignoring those inside strings, and stops just past the
        /// bracket that brings depth back to zero. For {"a":[1]}, depth rises to 2 and i ends after
        /// the final brace.
        /// </summary>
        static void Salta(string t, ref int i)
        {
            int prof = 0; bool cad = false;
            while (i < t.Length)
            {
                char c = t[i];
                if (cad)
                {
                    // Skips the character after a backslash, so an escaped quote does not end the
                    // string.
                    if (c == '\\') { i++; }
                    else if (c == '"') cad = false;
                }
                else
                {
                    if (c == '"') cad = true;
                    else if (c == '{' || c == '[') prof++;
                    else if (c == '}' || c == ']')
                    {
                        prof--;
                        if (prof == 0) { i++; return; }
                    }
                }
                i++;
            }
            // An unbalanced value runs off the end and is reported as malformed.
            throw new FormatException();
        }
    }
}
