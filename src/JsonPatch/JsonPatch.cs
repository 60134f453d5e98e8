/*
 * Reads what an array of patch operations says about one member path: the value a Test asserts as
 * the original and the value the last Replace sets as the new one. Extrae answers this for a
 * single path and converts both values to the requested type. ExtraeObjeto first expands
 * operations whose value is a whole object into one operation per public property, then runs
 * Extrae for each distinct resulting sub-path. The index searches match paths ignoring case, while
 * the expansion step compares paths case-sensitively.
 */
using Dalrazo.Jsons.Modelos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace Dalrazo.Jsons.Modelos
{
    public static class JsonPatch
    {
        public static (bool, T, T) Extrae<T>(this JsonPatchOperacion[] p_operaciones, string p_miembro)
        {
            T v_original = default;
            T v_nuevo = default;


            // The first Test on the path supplies the original value; without one, the original
            // stays default.
            var v_indiceDelTest = IndexOf<T>(p_operaciones, TipoDeOperacion.Test, p_miembro);
            if (v_indiceDelTest != -1)
                v_original = Convierte<T>(p_operaciones[v_indiceDelTest].Value);


            var v_indiceDelReplace = LastIndexOf<T>(p_operaciones, TipoDeOperacion.Replace, p_miembro);
            // If the first Test comes after the last Replace on the same path, the combination is
            // rejected. Test at index 0 with Replace at index 2 passes, while Test at 3 with
            // Replace at 1 throws.
            if (v_indiceDelReplace > -1 && v_indiceDelTest > v_indiceDelReplace)
                throw new NotSupportedException();


            if (v_indiceDelReplace != -1)
                v_nuevo = Convierte<T>(p_operaciones[v_indiceDelReplace].Value);


            // The flag separates a Replace whose value is null or default from the case where
            // there is no Replace at all.
            return ((v_indiceDelReplace != -1), v_original, v_nuevo);
        }

        public static (string, string, bool, object, object)[] ExtraeObjeto(this JsonPatchOperacion[] p_operaciones, string p_miembro)
        {
            var v_operaciones = ExtraeOperacionesSobre(p_operaciones, p_miembro).ToArray();
            // Distinct uses the default string comparer, so paths that differ only in case produce
            // separate entries.
            var v_miembrosDeOperacionesSobreElMiembroBuscado = v_operaciones.Select(p_operacion => p_operacion.Path).Distinct();
            return v_miembrosDeOperacionesSobreElMiembroBuscado.SelectMany(p_miembroDeOperacion => ExtraeMiembro(p_miembro, p_miembroDeOperacion, v_operaciones)).ToArray();
        }

        internal static int IndexOf<T>(JsonPatchOperacion[] p_operaciones, TipoDeOperacion p_op, string p_miembro) => Array.FindIndex(p_operaciones, p_operacion => (p_operacion.Op == p_op) && string.Equals(p_miembro, p_operacion.Path, StringComparison.OrdinalIgnoreCase));
        internal static int LastIndexOf<T>(JsonPatchOperacion[] p_operaciones, TipoDeOperacion p_op, string p_miembro) => Array.FindLastIndex(p_operaciones, p_operacion => (p_operacion.Op == p_op) && string.Equals(p_miembro, p_operacion.Path, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Null becomes default(T), and for T = object the value passes through unchanged. For int?
        /// and a boxed long 5, the value is converted to the underlying int and then unboxed as
        /// int?. Values that Convert.ChangeType cannot handle throw from that call.
        /// </summary>
        internal static T Convierte<T>(object p_valor)
        {
            if (p_valor == null)
                return default;
            else if (typeof(T) == typeof(object))
                return (T)p_valor;
            else
            {
                var v_tipoSubyacente = Nullable.GetUnderlyingType(typeof(T));
                if (v_tipoSubyacente == null)
                    return (T)Convert.ChangeType(p_valor, typeof(T));
                else
                    return (T)Convert.ChangeType(p_valor, v_tipoSubyacente);
            }
        }

        internal static IEnumerable<JsonPatchOperacion> ExtraeOperacionesSobre(IEnumerable<JsonPatchOperacion> p_operaciones, string p_miembro) => p_operaciones.SelectMany(p_operacion => ExtraeOperacionSobre(p_operacion, p_miembro));

        internal static IEnumerable<JsonPatchOperacion> ExtraeOperacionSobre(JsonPatchOperacion p_operacion, string p_miembro)
        {
            // Example: member "/a" with a Replace of value {B = 1, C = null} yields Replace "/a/B"
            // 1 and Replace "/a/C" null, taken from the runtime type's public properties. An exact
            // match with a null value falls through and yields nothing, since "/a" does not start
            // with "/a/".
            if (p_operacion.Path == p_miembro && p_operacion.Value != null)
            {
                var v_tipo = p_operacion.Value.GetType();
                var v_propiedades = v_tipo.GetProperties();

                var v_operacionesSobreValor = v_propiedades.Select(p_propiedad => new JsonPatchOperacion(p_operacion.Op, p_miembro + "/" + p_propiedad.Name, p_propiedad.GetValue(p_operacion.Value), null));
                return v_operacionesSobreValor;
            }
            else if (p_operacion.Path.StartsWith(p_miembro + "/"))
                return new JsonPatchOperacion[] { p_operacion };
            else
                return Enumerable.Empty<JsonPatchOperacion>();
        }

        internal static IEnumerable<(string, string, bool, object, object)> ExtraeMiembro(string p_miembroBuscado, string p_miembro, JsonPatchOperacion[] p_operaciones)
        {
            var (v_huboReplace, v_original, v_nuevo) = p_operaciones.Extrae<object>(p_miembro); //Al estar origen y destino en el mismo array no hace falta el From.
#pragma warning disable format
                    // The second element strips the member and its slash, so "/a/B" under "/a"
                    // gives "B". Exactly one tuple is yielded per sub-path.
                    yield return ( p_miembro, 
                                   p_miembro.Substring(p_miembroBuscado.Length + 1),
                                   v_huboReplace, 
                                   v_original, 
                                   v_nuevo 
                                 );
#pragma warning restore format
        }
    }
}
