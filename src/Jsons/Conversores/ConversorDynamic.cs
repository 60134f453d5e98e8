/*
 * Converts JSON to and from dynamic values for System.Text.Json. Reading is recursive: LeeValor
 * dispatches on the current token, and LeeObjeto and LeeArray build nested values. Every step
 * advances through SiguienteToken, so comment tokens are skipped at any depth. Writing is also
 * recursive: scalars go to the converter the options resolve for their runtime type. Dictionaries,
 * other enumerables, ExpandoObject and any remaining object are written as JSON objects or arrays.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Dynamic;
using System.Reflection;
using System.Linq;
using Dalrazo.Modelos;

namespace Dalrazo.Jsons.Conversores {
    public class ConversorDynamic : JsonConverter<dynamic> {
        /// <summary>
        /// The reader starts on the value's first token. It is left on the value's last token,
        /// which is the scalar itself or the closing EndObject or EndArray, as the serializer
        /// expects when a converter returns.
        /// </summary>
        public override dynamic Read(ref Utf8JsonReader p_lector, Type p_tipoDestino, JsonSerializerOptions p_opciones) {
            SaltaComentarios(ref p_lector);
            return LeeValor(ref p_lector,"");
        }
        /// <summary>
        /// Moves one token forward and then past any comments. It returns false when the input runs
        /// out during either step.
        /// </summary>
        bool SiguienteToken(ref Utf8JsonReader p_lector) {
            if (!p_lector.Read())   		return false;
            return SaltaComentarios(ref p_lector);
        }
        /// <summary>
        /// Leaves the reader on the first token that is not a comment. It returns false only if the
        /// reader ends while skipping.
        /// </summary>
        bool SaltaComentarios(ref Utf8JsonReader p_lector) {
            while (p_lector.TokenType == JsonTokenType.Comment)
                if (!p_lector.Read())           return false;
            return true;
        }
        dynamic LeeValor(ref Utf8JsonReader p_lector, string p_ruta) {
            switch (p_lector.TokenType) {
                case JsonTokenType.Null:
                    return null;
                case JsonTokenType.True:
                    return true;
                case JsonTokenType.False:
                    return false;
                case JsonTokenType.Number:
                    // A number takes the narrowest type that fits. For example, 42 becomes int,
                    // 3000000000 exceeds Int32 and becomes long, and 1.5 fails both and becomes
                    // double.
                    if (p_lector.TryGetInt32(out int valorEnt))
                        return valorEnt;
                    else if (p_lector.TryGetInt64(out long valorLarg))
                        return valorLarg;
                    else
                        return p_lector.GetDouble();
                case JsonTokenType.String:
                    // A string that TryGetDateTime can parse comes back as DateTime rather than
                    // string, so the result type depends on the text's format.
                    if (p_lector.TryGetDateTime(out DateTime valorTiempo))
                        return valorTiempo;
                    else
                        return p_lector.GetString();
                case JsonTokenType.StartObject:
                    return LeeObjeto(ref p_lector, p_ruta);
                case JsonTokenType.StartArray:
                    return LeeArray(ref p_lector, p_ruta);
                default:
                    // This is reached for tokens such as PropertyName, EndObject or EndArray that
                    // appear where a value is expected.
                    throw new NotSupportedException();
            }
        }
        dynamic LeeObjeto(ref Utf8JsonReader p_lector, string p_ruta) {
            ExpandoObject miExpando = new ExpandoObject();
            // Steps past StartObject. On an empty object this lands directly on EndObject, so the
            // loop never runs and an empty ExpandoObject is returned.
            SiguienteToken(ref p_lector);

            while (p_lector.TokenType != JsonTokenType.EndObject) {
                // Each loop pass must begin on a property name; anything else is malformed input.
                if (p_lector.TokenType != JsonTokenType.PropertyName)   throw new JsonException();
                string nombreDato = p_lector.GetString();
                
                SiguienteToken(ref p_lector);
                // The child path extends the parent with "/name". For example, property b inside
                // property a gets "/a/b".
                object valor = LeeValor(ref p_lector,p_ruta + "/" + nombreDato);
                // A repeated property name in the same object fails TryAdd and throws instead of
                // overwriting the earlier value.
                if (!((IDictionary<string,object>)miExpando).TryAdd(nombreDato,valor)) throw new JsonException();
                // Moves from the value's last token to the next property name or to EndObject.
                SiguienteToken(ref p_lector);
            }
            return miExpando;
        }
        dynamic LeeArray(ref Utf8JsonReader p_lector, string p_ruta) {
            List<dynamic> miLista = new List<dynamic>();
            int indice = 0;
            SiguienteToken(ref p_lector);

            while (p_lector.TokenType != JsonTokenType.EndArray) {
                // Elements get indexed paths, for example "/items[0]" and then "/items[1]".
                dynamic valor = LeeValor(ref p_lector,string.Format("{0}[{1}]",p_ruta,indice));
                miLista.Add(valor);
                ++indice;
                SiguienteToken(ref p_lector);
            }
            // The result is an object array, not the list. For example, reading "[1,2]" yields a
            // two-element array of boxed ints, and "[]" yields an empty array.
            return miLista.ToArray();
        }
        
        public override void Write(Utf8JsonWriter p_escritor,dynamic p_valor,JsonSerializerOptions p_opciones) {   
            // The cast to object makes this a plain reference check instead of a dynamically bound
            // comparison.
            if ((object)p_valor == null) {
                p_escritor.WriteNullValue();
                return;
            }
            else if (p_valor is Enum valorEnum) {
                // Enums are serialized with their concrete type, so any enum converter in the
                // options decides the output.
                JsonSerializer.Serialize(p_escritor,valorEnum,valorEnum.GetType(),p_opciones);
                return;
            } else if (p_valor is bool valorBool) {
                ((JsonConverter<bool>)p_opciones.GetConverter(typeof(bool))).Write(p_escritor,valorBool,p_opciones);
                return;
            } else if (p_valor is Secreto valorSecreto) {
                ((JsonConverter<Secreto>)p_opciones.GetConverter(typeof(Secreto))).Write(p_escritor,valorSecreto,p_opciones);
                return;
            } else if (p_valor is string valorCadena) {
                ((JsonConverter<string>)p_opciones.GetConverter(typeof(string))).Write(p_escritor,valorCadena,p_opciones);
                return;
            } else if (p_valor is byte valorByte) {
                ((JsonConverter<byte>)p_opciones.GetConverter(typeof(byte))).Write(p_escritor,valorByte,p_opciones);
                return;
            } else if (p_valor is sbyte valorSByte) {
                ((JsonConverter<sbyte>)p_opciones.GetConverter(typeof(sbyte))).Write(p_escritor,valorSByte,p_opciones);
                return;
            } else if (p_valor is Int16 valorInt16) {
                ((JsonConverter<Int16>)p_opciones.GetConverter(typeof(Int16))).Write(p_escritor,valorInt16,p_opciones);
                return;
            } else if (p_valor is UInt16 valorUInt16) {
                ((JsonConverter<UInt16>)p_opciones.GetConverter(typeof(UInt16))).Write(p_escritor,valorUInt16,p_opciones);
                return;
            } else if (p_valor is Int32 valorInt32) {
                ((JsonConverter<Int32>)p_opciones.GetConverter(typeof(Int32))).Write(p_escritor,valorInt32,p_opciones);
                return;
            } else if (p_valor is UInt32 valorUInt32) {
                ((JsonConverter<UInt32>)p_opciones.GetConverter(typeof(UInt32))).Write(p_escritor,valorUInt32,p_opciones);
                return;
            } else if (p_valor is Int64 valorInt64) {
                ((JsonConverter<Int64>)p_opciones.GetConverter(typeof(Int64))).Write(p_escritor,valorInt64,p_opciones);
                return;
            } else if (p_valor is UInt64 valorUInt64) {
                ((JsonConverter<UInt64>)p_opciones.GetConverter(typeof(UInt64))).Write(p_escritor,valorUInt64,p_opciones);
                return;
            } else if (p_valor is float valorFloat) {
                ((JsonConverter<float>)p_opciones.GetConverter(typeof(float))).Write(p_escritor,valorFloat,p_opciones);
                return;
            } else if (p_valor is double valorDouble) {
                ((JsonConverter<double>)p_opciones.GetConverter(typeof(double))).Write(p_escritor,valorDouble,p_opciones);
                return;
            } else if (p_valor is decimal valorDecimal) {
                ((JsonConverter<decimal>)p_opciones.GetConverter(typeof(decimal))).Write(p_escritor,valorDecimal,p_opciones);
                return;
            } else if (p_valor is DateTime valorFecha) {
                ((JsonConverter<DateTime>)p_opciones.GetConverter(typeof(DateTime))).Write(p_escritor,valorFecha,p_opciones);
                return;
            } else if (p_valor is System.Collections.IEnumerable listaValores && !(p_valor is ExpandoObject)) {
                if (listaValores is System.Collections.IDictionary) {
                    p_escritor.WriteStartObject();
                    foreach(dynamic item in listaValores) {
                        // Entries are read dynamically through Key and Value. Any key that is not
                        // a string throws, because JSON property names must be strings.
                        if (item.Key.GetType() != typeof(string)) throw new JsonException();
                        p_escritor.WritePropertyName(item.Key);
                        // Values go back through Write, so nested lists, dictionaries and objects
                        // are written to any depth.
                        Write(p_escritor,item.Value,p_opciones);
                    }
                    p_escritor.WriteEndObject();
                }
                else {
                    p_escritor.WriteStartArray();
                    foreach(dynamic item in listaValores) {
                        // Each element recurses through Write, so an array returned by Read writes
                        // back as a JSON array.
                        Write(p_escritor,item,p_opciones);
                    }
                    p_escritor.WriteEndArray();
                }
                return;
            } else if (p_valor is ExpandoObject expando) {
                p_escritor.WriteStartObject();
                foreach(var exMiembro in expando) {
                    // Names are written exactly as stored in the expando, with no naming policy
                    // applied.
                    p_escritor.WritePropertyName(exMiembro.Key);
                    Write(p_escritor,exMiembro.Value,p_opciones);
                }
                p_escritor.WriteEndObject();
            } else {
                p_escritor.WriteStartObject();
                // Fallback for any other type: public instance properties are written first, then
                // public instance fields. Each is written under its declared name and recursed
                // through Write.
                var tipo = ((object)p_valor).GetType();
                var miembros = 
                    tipo.GetProperties(BindingFlags.Instance | BindingFlags.Public).Select(p => new {
                        Nombre = p.Name,
                        Valor = p.GetValue(p_valor)
                    }).Concat(tipo.GetFields(BindingFlags.Instance | BindingFlags.Public).Select(p => new {
                        Nombre = p.Name,
                        Valor = p.GetValue(p_valor)
                    }));
                foreach(var miembro in miembros) {
                    p_escritor.WritePropertyName(miembro.Nombre);
                    Write(p_escritor,miembro.Valor,p_opciones);
                }
                p_escritor.WriteEndObject();
            }
        }
    }
}
