/*
 * Builds System.Text.Json converters that choose the concrete class to deserialize for a base type
 * T by reading one or two discriminator properties from the JSON object. The static factory
 * creates the converters. It also builds, from the discriminator's CLR type, a function that turns
 * a JsonElement into a value of that type. Each converter's Read copies the reader and parses the
 * value into a JsonDocument on the copy to inspect the discriminators. It then looks the result up
 * in its table and deserializes from the untouched original reader into the chosen type or the
 * default type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalrazo.Jsons.Extensiones;
using Dalrazo.Utilidades;

namespace Dalrazo.Jsons.Conversores
{
    public static class ConversorPorDiscriminador<T> where T : class
    {
        /// <summary>
        /// Creates a converter keyed on one property; p_tipoPredeterminado, when not null, is used
        /// for discriminator values that are missing from the table.
        /// </summary>
        public static ConversorUnDiscriminador<T, TDiscriminador> ParaDiscriminador<TDiscriminador>(string p_discriminador, IDictionary<TDiscriminador, Type> p_tiposPorValor, Type p_tipoPredeterminado = null)
            => new(p_discriminador, p_tiposPorValor, p_tipoPredeterminado);

        /// <summary>
        /// Creates a converter keyed on up to two properties whose values share the type
        /// TDiscriminadores; each table key lists the (name, value) pairs that must be present,
        /// ordered discriminador1 then discriminador2.
        /// </summary>
        public static ConversorVariosDiscriminadores<T, TDiscriminadores> ParaDiscriminadores<TDiscriminadores>(string p_discriminador1, string p_discriminador2, IDictionary<(string, TDiscriminadores)[], Type> p_tiposPorValor, Type p_tipoPredeterminado = null)
            => new(p_discriminador1, p_discriminador2, p_tiposPorValor, p_tipoPredeterminado);

        private static Func<JsonElement, object> ObtenerValorEnum<TEnum>(Dictionary<Type, Func<JsonElement, object>> p_obtenerValorNumerico)
        {
            Type v_tipo = typeof(TEnum);
            // The underlying type selects the numeric reader, e.g. GetByte for an enum declared as
            // byte. Among these primitive types IsAssignableTo holds only for the same type, so
            // one entry matches at most. An underlying type with no entry throws
            // NotImplementedException when the function is built.
            Type v_tipoBase = Enum.GetUnderlyingType(v_tipo);
            foreach (KeyValuePair<Type, Func<JsonElement, object>> v_obtenerValorNumerico in p_obtenerValorNumerico)
            {
                if (v_tipoBase.IsAssignableTo(v_obtenerValorNumerico.Key))
                {
                    return (e) =>
                    {
                        if (e.ValueKind == JsonValueKind.String)
                        {
                            // A JSON string is mapped to the enum through Enumeradores.MapeaEnum.
                            return (TEnum)Enumeradores.MapeaEnum(e.GetString(), v_tipo);
                        }
                        else if (e.ValueKind == JsonValueKind.Number)
                        {
                            // A JSON number is read with the underlying type's reader, and the
                            // boxed value is unboxed to the enum, which the runtime allows for the
                            // same underlying type: for an int-based enum, 3 becomes the member
                            // with value 3.
                            return (TEnum)v_obtenerValorNumerico.Value(e);
                        }
                        // Any other token kind, such as true or null, throws when the function
                        // runs.
                        throw new NotImplementedException();
                    };
                }
            }
            throw new NotImplementedException();
        }

        /// <summary>
        /// Same lookup for non-enum value types: only the entry whose key is exactly TValor
        /// matches, so a struct such as Guid or a nullable type finds none and throws.
        /// </summary>
        private static Func<JsonElement, object> ObtenerValorSimple<TValor>(Dictionary<Type, Func<JsonElement, object>> p_obtenerValor)
        {
            Type v_tipo = typeof(TValor);
            foreach (KeyValuePair<Type, Func<JsonElement, object>> v_obtenerValor in p_obtenerValor)
            {
                if (v_tipo.IsAssignableTo(v_obtenerValor.Key))
                {
                    return (e) => (TValor)v_obtenerValor.Value(e);
                }
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the function both converters use to turn the discriminator's JsonElement into a
        /// boxed TDiscriminador. It handles enums, the listed primitives and string; any other type
        /// throws here. A bad discriminator type therefore fails when the converter is constructed,
        /// not when JSON is read.
        /// </summary>
        public static Func<JsonElement, object> ObtenerDeValor<TValor>()
        {
            Type v_tipo = typeof(TValor);
            if (v_tipo.IsValueType)
            {
                if (v_tipo.IsEnum)
                {
                    Dictionary<Type, Func<JsonElement, object>> v_tiposNumericos = new()
                    {
                        { typeof(byte), (e) => e.GetByte() },
                        { typeof(sbyte), (e) => e.GetSByte() },
                        { typeof(short), (e) => e.GetInt16() },
                        { typeof(ushort), (e) => e.GetUInt16() },
                        { typeof(int), (e) => e.GetInt32() },
                        { typeof(uint), (e) => e.GetUInt32() },
                        { typeof(long), (e) => e.GetInt64() },
                        { typeof(ulong), (e) => e.GetUInt64() }
                    };
                    return ObtenerValorEnum<TValor>(v_tiposNumericos);
                }
                else
                {
                    Dictionary<Type, Func<JsonElement, object>> v_tiposNumericos = new()
                    {
                        { typeof(bool), (e) => e.GetBoolean() },
                        { typeof(byte), (e) => e.GetByte() },
                        { typeof(sbyte), (e) => e.GetSByte() },
                        { typeof(short), (e) => e.GetInt16() },
                        { typeof(ushort), (e) => e.GetUInt16() },
                        { typeof(int), (e) => e.GetInt32() },
                        { typeof(uint), (e) => e.GetUInt32() },
                        { typeof(long), (e) => e.GetInt64() },
                        { typeof(ulong), (e) => e.GetUInt64() },
                        { typeof(float), (e) => e.GetSingle() },
                        { typeof(double), (e) => e.GetDouble() },
                        { typeof(decimal), (e) => e.GetDecimal() },
                    };
                    return ObtenerValorSimple<TValor>(v_tiposNumericos);
                }
            }
            else if (v_tipo.IsClass)
            {
                if (v_tipo == typeof(string))
                {
                    // GetString returns null for a JSON null and throws for tokens that are not
                    // strings.
                    return (e) => e.GetString();
                }
                throw new NotImplementedException();
            }
            else
            {
                throw new NotImplementedException();
            }
        }
    }

    public class ConversorUnDiscriminador<T, TDiscriminador> : JsonConverter<T> where T : class
    {
        private readonly string discriminador;
        private readonly IDictionary<TDiscriminador, Type> tiposPorValor;
        private readonly Type tipoPredeterminado;
        /// <summary>
        /// Built once in the constructor from TDiscriminador and reused by every Read.
        /// </summary>
        private readonly Func<JsonElement, object> dameValorDiscriminador;

        public ConversorUnDiscriminador(string p_discriminador, IDictionary<TDiscriminador, Type> p_tiposPorValor, Type p_tipoPredeterminado)
        {
            this.discriminador = p_discriminador;
            this.tiposPorValor = p_tiposPorValor;
            this.tipoPredeterminado = p_tipoPredeterminado;
            this.dameValorDiscriminador = ConversorPorDiscriminador<T>.ObtenerDeValor<TDiscriminador>();
        }

        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A JSON null yields null without consulting the discriminator.
            if (reader.TokenType == JsonTokenType.Null)
            {
                return default;
            }

            // Utf8JsonReader is a struct, so ParseValue advances this copy while reader stays on
            // the object's start token for the final Deserialize call.
            Utf8JsonReader v_lectorClon = reader;

            // https://docs.microsoft.com/en-us/dotnet/standard/serialization/system-text-json-use-dom#use-jsondocument-idisposable-with-caution
            using JsonDocument v_analizadorJson = JsonDocument.ParseValue(ref v_lectorClon);

            JsonElement v_objetoJson = v_analizadorJson.RootElement;
            // Names are matched ignoring case. With no match, the default KeyValuePair holds a
            // default JsonElement whose ValueKind is Undefined, and the next check turns that into
            // an error. Two names that differ only in case make SingleOrDefault throw
            // InvalidOperationException.
            JsonElement v_discriminador = v_objetoJson.EnumerateObject().SingleOrDefault((p) => p.Name.Equals(this.discriminador, StringComparison.OrdinalIgnoreCase)).Value;
            if (v_discriminador.ValueKind == JsonValueKind.Undefined)
                throw new JsonException("El parámetro discriminador '" + this.discriminador + "' es obligatorio para determinar el modelo");
            // If the discriminator value has the wrong JSON kind for TDiscriminador, the reader
            // function throws here.
            TDiscriminador v_discr = (TDiscriminador)this.dameValorDiscriminador(v_discriminador);
            // Only a string discriminator can be null here, from a JSON null; that case falls
            // through to the invalid-value error.
            if (v_discr != null)
            {
                if (this.tiposPorValor.TryGetValue(v_discr, out Type v_type))
                {
                    // JsonConverter<T> only claims T itself, so deserializing from the original
                    // reader into the mapped type does not reenter this converter unless the table
                    // maps to T.
                    return (T)JsonSerializer.Deserialize(ref reader, v_type, options);
                }
                else
                {
                    // Values that are not in the table use the default type when one was given;
                    // otherwise execution reaches the throw below.
                    if (this.tipoPredeterminado != null)
                        return  (T)JsonSerializer.Deserialize(ref reader, this.tipoPredeterminado, options);
                }
            }
            throw new JsonException("El parámetro discriminador '" + this.discriminador + "' tiene un valor no válido");
        }

        /// <summary>
        /// Serialization is not supported; Write throws.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) => throw new NotImplementedException();

    }

    public class ConversorVariosDiscriminadores<T, TDiscriminadores> : JsonConverter<T> where T : class
    {
        private readonly string discriminador1;
        private readonly string discriminador2;
        private readonly IDictionary<(string, TDiscriminadores)[], Type> tiposPorValor;
        private readonly Type tipoPredeterminado;
        private readonly Func<JsonElement, object> dameValorDiscriminador;
        private readonly Dictionary<Type, Func<JsonElement, object>> valoresDiscriminadorPorTipo = new()
        {
            { typeof(string), (p_discriminador) => p_discriminador.GetString() }
        };

        public ConversorVariosDiscriminadores(string p_discriminador1, string p_discriminador2, IDictionary<(string, TDiscriminadores)[], Type> p_tiposPorValor, Type p_tipoPredeterminado)
        {
            this.discriminador1 = p_discriminador1;
            this.discriminador2 = p_discriminador2;            
            this.tiposPorValor = p_tiposPorValor;
            this.tipoPredeterminado = p_tipoPredeterminado;
            // Both discriminator properties are read with this one function, so they must hold
            // values of the same type.
            this.dameValorDiscriminador = ConversorPorDiscriminador<T>.ObtenerDeValor<TDiscriminadores>();
        }

        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
            {
                return default;
            }

            // Copied for the same reason as in the single-discriminator converter: parsing
            // advances the copy, not reader.
            Utf8JsonReader v_lectorClon = reader;

            // https://docs.microsoft.com/en-us/dotnet/standard/serialization/system-text-json-use-dom#use-jsondocument-idisposable-with-caution
            using JsonDocument v_analizadorJson = JsonDocument.ParseValue(ref v_lectorClon);

            JsonElement v_objetoJson = v_analizadorJson.RootElement;
            (string, TDiscriminadores)[] v_discrValores = new (string, Func<JsonElement, object>)[] {
                (this.discriminador1, this.dameValorDiscriminador),
                (this.discriminador2, this.dameValorDiscriminador)
            }.Where((p_par) =>
            {
                (string v_discrPropiedad, Func<JsonElement, object> v_discrValorAdaptador) = p_par;
                // TryGetProperty matches names case-sensitively, unlike the single-discriminator
                // converter, so only properties spelled exactly as given are kept.
                if (v_objetoJson.TryGetProperty(v_discrPropiedad, out JsonElement v_discrPropiedadVal))
                    return true;
                return false;
            }).Select((p_par) =>
            {
                (string v_discrPropiedad, Func<JsonElement, object> v_discrValorAdaptador) = p_par;
                // Pairs keep the order discriminador1, discriminador2 for the properties present;
                // when only discriminador2 is present, the array has one element.
                TDiscriminadores v_discrVal = (TDiscriminadores)v_discrValorAdaptador(v_objetoJson.GetProperty(v_discrPropiedad));
                return (v_discrPropiedad, v_discrVal);
            }).ToArray();

            // The table is scanned in its enumeration order, and the first key whose pairs equal
            // the found pairs element by element, order included, wins. For example, with
            // properties tipo and subtipo, {"tipo":"a"} yields [("tipo","a")] and matches only a
            // one-pair key. When nothing matches, the default Value is null and fails the type
            // pattern.
            if (this.tiposPorValor.FirstOrDefault((p_par) => p_par.Key.SequenceEqual(v_discrValores)).Value is Type v_type)
            {
                // Utiliza el convertidor genérico, cuando usas Deserialize indicando Read para evitar recursión infinita
                return (T)JsonSerializer.Deserialize(ref reader, v_type, options);
            }
            else
            {
                // Utiliza el convertidor genérico, cuando usas Deserialize indicando Read para evitar recursión infinita
                if (this.tipoPredeterminado != null)
                    return (T)JsonSerializer.Deserialize(ref reader, this.tipoPredeterminado, options);
                // With no match and no default type, the failure is a NotSupportedException rather
                // than a JsonException.
                throw new NotSupportedException("No puede ser deserializado");
            }
        }

        /// <summary>
        /// Write throws, as in the single-discriminator converter.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) => throw new NotImplementedException();

    }

}
