/*
 * Represents a slash-separated path into an object model as a list of segments, with integers for
 * array indices and strings for property names. It uses that path to read or rebuild values in the
 * model by reflection, and reading walks the segments from the root. Writing never changes the
 * model: ActualizaValor builds one closure per segment, each cloning its parent and placing the
 * updated child in it. Calling the innermost closure with the new value therefore rebuilds every
 * object along the path up to a new root. Insert and remove differ from replace only at the last
 * segment, which DameActualizadorParaElUltimo picks out by counting calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Dalrazo.Jsons.Modelos
{
    public struct RutaJson : IEquatable<RutaJson>
    {
        /// <summary>
        /// Holds the path text used for display, equality and hashing; Segmentos is derived from it
        /// or from the given segments.
        /// </summary>
        private readonly string ruta;

        public object[] Segmentos { get; private set; }

        public RutaJson(string p_ruta)
        {
            // Only the empty string or text beginning with a slash is accepted; any other text
            // throws.
            if (!string.IsNullOrEmpty(p_ruta) && !p_ruta.StartsWith('/'))
                throw new ArgumentNullException(nameof(p_ruta), "Una ruta debe ser vacía o empezar por /");
            ruta = p_ruta;
            if (p_ruta.StartsWith('/'))
            {
                var v_segmentoEncontrado = new List<(int inicio, int fin)>();
                var v_inicio = 1;
                // Each pair holds the inclusive start and end indices of a segment between
                // slashes. Tracing "/a/0/b": slashes at 2 and 4 give (1,1) and (3,3). IndexOf then
                // returns -1, the loop stops and the tail (5,5) is added, giving "a", "0", "b".
                var v_fin = p_ruta.IndexOf('/', v_inicio);
                while (v_fin >= (v_inicio))
                {
                    v_segmentoEncontrado.Add((v_inicio, v_fin - 1));
                    v_inicio = v_fin + 1;
                    v_fin = p_ruta.IndexOf('/', v_fin + 1);
                }
                // The last segment runs to the end of the text, so "/a/" ends with an empty
                // segment and "/" alone has one empty segment, while "" has none.
                if (v_fin == -1)
                    v_segmentoEncontrado.Add((v_inicio, p_ruta.Length - 1));

                var v_textosDeSegmento = v_segmentoEncontrado.Select(p_segmento => p_ruta.Substring(p_segmento.inicio, p_segmento.fin - p_segmento.inicio + 1));
                Segmentos = v_textosDeSegmento.Select(p_segmento =>
                {
                    // Any text that int.TryParse accepts becomes an int, so "0" and "-1" are
                    // treated as indices and cannot serve as property names.
                    if (int.TryParse(p_segmento, out int v_indice))
                        return (object)v_indice;
                    else
                        return p_segmento;
                }).ToArray();
            }
            else
                Segmentos = Array.Empty<object>();
        }

        public RutaJson(params object[] p_segmentos)
        {
            // Builds the text from the segments' string forms. The array is copied, so later
            // changes to the argument do not reach this path.
            ruta = "/" + string.Join('/', p_segmentos);
            Segmentos = p_segmentos.ToArray();
        }

        public RutaJsonRelativa Relativa(int p_pasos) => RutaJsonRelativa.Crea(p_pasos, this);

        public override string ToString() => ruta;

        public object this[int p_indice] => Segmentos[p_indice];

        public object DameValor(object p_modelo)
        {
            var v_resultado = p_modelo;
            foreach (var v_segmento in Segmentos)
            {

                // Only values that are object[] at run time can be indexed; a string[] qualifies
                // through array covariance. An int segment on an int[] or a List falls to the last
                // branch and throws.
                if (v_resultado is object[] v_array)
                {
                    if (v_segmento is int v_indice)
                        v_resultado = v_array[v_indice];
                    else
                        throw new InvalidOperationException($"{v_segmento} no es un índice válido");
                }
                else if (v_segmento is string v_propiedad)
                {
                    var v_tipoActual = v_resultado.GetType();
                    // Property names match case-insensitively among public instance properties,
                    // and a missing one throws InvalidOperationException.
                    var v_propiedadReflection = v_tipoActual.GetProperty(v_propiedad, BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.Public);
                    if (v_propiedadReflection == null)
                        throw new InvalidOperationException($"{v_segmento} no es un nombre de propiedad válido");
                    v_resultado = v_propiedadReflection.GetValue(v_resultado);
                }
                else
                    throw new InvalidOperationException($"{v_segmento} debe ser un índice o un nombre de propiedad");
            }
            return v_resultado;
        }

        public object ActualizaValor(
            object p_modelo,
            object p_nuevoValor,
            Func<object, object, Func<object, object>, (Func<object, object>, object)> p_dameActualizador)
        {
            if (Segmentos.Any())
            {
                // The first updater wraps the identity, so its output is the new root. Its second
                // item is the current child, which becomes the parent for the next segment.
                var (v_actualizador, v_noActualizado) = p_dameActualizador(p_modelo, Segmentos.First(), (p) => p);
                // Tracing "/a/0" on model M: step one gives f1 = v => clone of M with a = v, plus
                // M.a. Step two gives f2 = v => f1(copy of M.a with [0] = v), plus M.a[0]. Calling
                // f2 with the new value yields a new M whose a is a new array, leaving M and M.a
                // unchanged.
                var v_conActualizacionesAnidadas = Segmentos.Skip(1).Aggregate((v_actualizador, v_noActualizado), (a, p_segmento) =>
                {
                    var (v_enlace, v_padreBase) = a;
                    return p_dameActualizador(v_padreBase, p_segmento, v_enlace);
                });
                return v_conActualizacionesAnidadas.Item1(p_nuevoValor);
            }
            else
                return p_nuevoValor;
        }

        /// <summary>
        /// The value is null because removing an array element ignores it. When the last segment is
        /// a property, removal falls back to the ordinary updater and sets that property to null.
        /// </summary>
        public object EliminaValor(object p_modelo) => ActualizaValor(p_modelo, (object)null, DameActualizadorParaElUltimo(Segmentos.Length, DameActualizadorQueElimineValor));

        /// <summary>
        /// CreaValor and the static ActualizaValor both replace the value at the last segment, with
        /// no insertion or removal.
        /// </summary>
        public object CreaValor(object p_modelo, object p_nuevoValor) => ActualizaValor(p_modelo, p_nuevoValor, DameActualizador);

        public static object DameValor(object p_modelo, string p_ruta) => new RutaJson(p_ruta).DameValor(p_modelo);

        public static object ActualizaValor(object p_modelo, string p_ruta, object p_nuevoValor) => new RutaJson(p_ruta).ActualizaValor(p_modelo, p_nuevoValor, DameActualizador);

        public static object EliminaValor(object p_modelo, string p_ruta) => new RutaJson(p_ruta).EliminaValor(p_modelo);

        public static object CreaValor(object p_modelo, string p_ruta, object p_valor) => new RutaJson(p_ruta).CreaValor(p_modelo, p_valor);

        public static object InsertaValor(object p_modelo, string p_ruta, object p_valor)
        {
            var v_ruta = new RutaJson(p_ruta);
            // A fresh counting updater is built on each call because its call counter lives inside
            // the returned delegate.
            return v_ruta.ActualizaValor(p_modelo, p_valor, DameActualizadorParaElUltimo(v_ruta.Segmentos.Length, DameActualizadorQueInserteValor));
        }

        public bool Equals(RutaJson p_otra) => String.Equals(ruta, p_otra.ruta, StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object p_obj)
        {
            if ((p_obj == null) || (this.GetType() != p_obj.GetType()))
                return false;
            var v_otra = (RutaJson)p_obj;
            return Equals(v_otra);
        }

        /// <summary>
        /// Hashes the lowercased text so that paths differing only in letter case share a hash, as
        /// they do under Equals.
        /// </summary>
        public override int GetHashCode() => ruta.ToLower().GetHashCode();

        public static bool operator ==(RutaJson p_primera, RutaJson p_segunda) => p_primera.Equals(p_segunda);

        public static bool operator !=(RutaJson p_primera, RutaJson p_segunda) => !(p_primera == p_segunda);

        private static (Func<object, object>, object) DameActualizador(object p_objeto, object p_segmento, Func<object, object> p_enlace)
        {
            // Integer segments require an object[] parent and string segments a property; anything
            // else throws ArgumentException.
            if (p_segmento is int v_indice)
            {
                if (p_objeto is object[] v_array)
                    return DameActualizadorParaElementoDeArray(p_objeto, v_indice, p_enlace, v_array);
                else
                    throw new ArgumentException($"{v_indice} es un indice pero {nameof(p_objeto)} no es un array", nameof(p_objeto));
            }
            else if (p_segmento is string v_nombreDePropiedad)
                return DameActualizadorParaPropiedad(p_objeto, v_nombreDePropiedad, p_enlace);
            else
                throw new ArgumentException($"{p_segmento} no es un segmento válido", nameof(p_segmento));
        }
        private static (Func<object, object>, object) DameActualizadorParaElementoDeArray(object p_objeto, int p_indice, Func<object, object> p_enlace, object[] p_array)
        {
            var v_tipo = p_objeto.GetType();
            // Reading the element here makes an out-of-range index throw while the chain is built,
            // before any copy is made.
            var v_noActualizado = p_array[p_indice];
            return (
                p_valor => p_enlace(ClonaYActualiza(p_array, v_tipo, p_indice, p_valor)),
                v_noActualizado
            );
        }
        private static (Func<object, object>, object) DameActualizadorParaPropiedad(object p_objeto, string p_nombreDePropiedad, Func<object, object> p_enlace)
        {
            var v_tipo = p_objeto.GetType();
            var v_propiedad = v_tipo.GetProperty(p_nombreDePropiedad, BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.Public);
            if (v_propiedad == null)
                throw new NotSupportedException($"{p_nombreDePropiedad} no es un nombre de propiedad válido");
            var v_noActualizado = v_propiedad.GetValue(p_objeto);
            return (
                p_valor => p_enlace(ClonaYActualiza(p_objeto, v_tipo, v_propiedad, p_valor)),
                v_noActualizado
            );
        }

        private static (Func<object, object>, object) DameActualizadorQueInserteValor(object p_objeto, object p_segmento, Func<object, object> p_enlace)
        {
            if (p_segmento is int v_indice)
            {
                if (p_objeto is object[] v_array)
                    return DameActualizadorParaElementoDeArrayQueInserteValor(p_objeto, v_indice, p_enlace, v_array);
                else
                    throw new ArgumentException($"{v_indice} es un indice pero {nameof(p_objeto)} no es un array", nameof(p_objeto));
            }
            else if (p_segmento is string v_nombreDePropiedad)
                return DameActualizadorParaPropiedad(p_objeto, v_nombreDePropiedad, p_enlace);
            else
                throw new ArgumentException($"{p_segmento} no es un segmento válido", nameof(p_segmento));
        }
        private static (Func<object, object>, object) DameActualizadorParaElementoDeArrayQueInserteValor(object p_objeto, int p_indice, Func<object, object> p_enlace, object[] p_array)
        {
            var v_tipo = p_objeto.GetType();
            // An index equal to the length appends and has no current element to pass on. An index
            // beyond the length throws from Array.Copy when the closure runs.
            if (p_indice < p_array.Length)
            {
                var v_noActualizado = p_array[p_indice];
                return (
                    p_valor => p_enlace(ClonaEInserta(p_array, v_tipo, p_indice, p_valor)),
                    v_noActualizado
                );
            }
            else
                return (
                p_valor => p_enlace(ClonaEInserta(p_array, v_tipo, p_indice, p_valor)),
                null
            );
        }

        private static Func<object, object, Func<object, object>, (Func<object, object>, object)> DameActualizadorParaElUltimo(
            int p_segmentos,
            Func<object, object, Func<object, object>, (Func<object, object>, object)> p_actualizadorDelUltimo)
        {
            var v_segmento = 0;
            // The counter is captured in the returned delegate. With three segments, the first two
            // calls use DameActualizador and the third uses the given updater, so the delegate
            // serves exactly one walk of the path in segment order.
            return (p_objeto, p_segmento, p_enlace) => (++v_segmento < p_segmentos) ? DameActualizador(p_objeto, p_segmento, p_enlace) : p_actualizadorDelUltimo(p_objeto, p_segmento, p_enlace);
        }

        private static (Func<object, object>, object) DameActualizadorQueElimineValor(object p_objeto, object p_segmento, Func<object, object> p_enlace)
        {
            // Only an index into an object[] is removed; every other last segment is treated as a
            // plain update.
            if (p_segmento is int v_indice && p_objeto is object[] v_array)
                return (p_valor => p_enlace(ClonaYElimina(v_array, p_objeto.GetType(), v_indice)), v_array[v_indice]);
            else
                return DameActualizador(p_objeto, p_segmento, p_enlace);
        }

        private static Array ClonaYElimina(Array p_array, Type p_tipo, int p_indice)
        {
            var v_tipo = p_tipo.GetElementType();
            var v_tam = p_array.Length;
            // Removing index 1 from length 4: the new array has 3 slots, element 0 is copied, then
            // elements 2 and 3 move to positions 1 and 2. The new array keeps the runtime element
            // type.
            var resultado = Array.CreateInstance(v_tipo, v_tam - 1);
            Array.Copy(p_array, resultado, p_indice);
            Array.Copy(p_array, p_indice + 1, resultado, p_indice, (v_tam - p_indice - 1));
            return resultado;
        }

        private static object ClonaEInserta(Array p_array, Type p_tipo, int p_indice, object p_valor)
        {
            var v_tipo = p_tipo.GetElementType();
            var v_tam = p_array.Length;
            // Inserting at index 1 into length 3: element 0 is copied, elements 1 and 2 shift to 2
            // and 3, and slot 1 receives the value. The value must fit the element type or
            // SetValue throws.
            var resultado = Array.CreateInstance(v_tipo, v_tam + 1);
            Array.Copy(p_array, resultado, p_indice);
            Array.Copy(p_array, p_indice, resultado, p_indice + 1, (v_tam - p_indice));
            resultado.SetValue(p_valor, p_indice);
            return resultado;
        }

        private static Array ClonaYActualiza(Array p_array, Type p_tipo, int p_indice, object p_nuevoValor)
        {
            var v_tipo = p_tipo.GetElementType();
            var v_tam = p_array.Length;
            var resultado = Array.CreateInstance(v_tipo, v_tam);
            Array.Copy(p_array, resultado, v_tam);
            resultado.SetValue(p_nuevoValor, p_indice);
            return resultado;
        }

        private static object ClonaYActualiza(object p_objeto, Type p_tipo, PropertyInfo p_propiedad, object p_nuevoValor)
        {
            // Object.MemberwiseClone is protected, so it is reached by reflection. The copy is
            // shallow, so untouched properties still share their values with the original, and the
            // property needs a setter.
            var v_clonar = p_tipo.GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
            var resultado = v_clonar.Invoke(p_objeto, null);
            p_propiedad.SetValue(resultado, p_nuevoValor);
            return resultado;
        }

        /// <summary>
        /// The path with no segments: reading through it returns the model itself, and replacing
        /// through it returns the new value.
        /// </summary>
        public static readonly RutaJson Vacia = new RutaJson("");
    }
}
