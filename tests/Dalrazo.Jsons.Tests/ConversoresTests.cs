/*
 * Tests ConversorPorDiscriminador, ConversorSecreto and ConversorDynamic through JsonSerializer
 * with plain options, so property names keep their PascalCase. The discriminator tests cover
 * string, enum, int and bool keys, missing or unknown values with and without a fallback type,
 * null elements, and the two-discriminator form. Opciones builds a fresh options object on each
 * call, always for base Animal and property "tipo".
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Text.Json;
using Dalrazo.Jsons.Conversores;
using Dalrazo.Modelos;
using Xunit;

namespace Dalrazo.Jsons.Tests
{
    public class ConversoresTests
    {
        public enum TipoDeAnimal { Perro, Gato }
        public class Animal { public string Nombre { get; set; } }
        public class Perro : Animal { }
        public class Gato : Animal { }
        public class Otro : Animal { }
        public class Cuenta { public string Usuario { get; set; } public Secreto Clave { get; set; } }
        public class Punto { public static readonly Punto Origen = new Punto(); public int X { get; set; } }

        /// <summary>
        /// The key type decides how the JSON "tipo" value is matched. A null p_tipoPredeterminado
        /// leaves no fallback type.
        /// </summary>
        private static JsonSerializerOptions Opciones<TDiscriminador>(IDictionary<TDiscriminador, Type> p_tiposPorValor, Type p_tipoPredeterminado = null)
            => new JsonSerializerOptions { Converters = { ConversorPorDiscriminador<Animal>.ParaDiscriminador("tipo", p_tiposPorValor, p_tipoPredeterminado) } };

        [Fact]
        public void UnDiscriminadorEligeLaSubclaseQueNombraSuValor()
        {
            var v_opciones = Opciones(new Dictionary<string, Type> { ["perro"] = typeof(Perro), ["gato"] = typeof(Gato) });

            // The first object writes "Tipo" although the converter was given "tipo", so the
            // discriminator name matches without regard to case. The bare null element comes back
            // as null without any type being chosen.
            var resultado = JsonSerializer.Deserialize<Animal[]>("[{\"Tipo\":\"perro\",\"Nombre\":\"Rex\"},{\"tipo\":\"gato\"},null]", v_opciones);

            Assert.IsType<Perro>(resultado[0]);
            Assert.Equal("Rex", resultado[0].Nombre);
            Assert.IsType<Gato>(resultado[1]);
            Assert.Null(resultado[2]);
        }

        [Fact]
        public void UnDiscriminadorLanzaJsonExceptionSiFaltaONoNombraTipo()
        {
            var v_opciones = Opciones(new Dictionary<string, Type> { ["perro"] = typeof(Perro) });

            // Without a default type, both a missing "tipo" and a value absent from the map throw
            // JsonException. The next lines show that the same "vaca" falls back to Gato once Gato
            // is the default.
            Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<Animal>("{\"Nombre\":\"Rex\"}", v_opciones));
            Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<Animal>("{\"tipo\":\"vaca\"}", v_opciones));
            Assert.IsType<Gato>(JsonSerializer.Deserialize<Animal>("{\"tipo\":\"vaca\"}", Opciones(new Dictionary<string, Type> { ["perro"] = typeof(Perro) }, typeof(Gato))));
        }

        [Fact]
        public void UnDiscriminadorEnumeradoSeLeePorNombreYPorNumero()
        {
            var v_opciones = Opciones(new Dictionary<TipoDeAnimal, Type> { [TipoDeAnimal.Perro] = typeof(Perro), [TipoDeAnimal.Gato] = typeof(Gato) });

            // Enum keys accept the member name in any case ("GATO") and its underlying number (0
            // is Perro, the first member).
            Assert.IsType<Gato>(JsonSerializer.Deserialize<Animal>("{\"tipo\":\"GATO\"}", v_opciones));
            Assert.IsType<Perro>(JsonSerializer.Deserialize<Animal>("{\"tipo\":0}", v_opciones));
        }

        [Fact]
        public void UnDiscriminadorNumericoOBooleano()
        {
            // Non-string keys match JSON of the same kind: the number 2 matches int key 2, and
            // true matches the bool key.
            Assert.IsType<Gato>(JsonSerializer.Deserialize<Animal>("{\"tipo\":2}", Opciones(new Dictionary<int, Type> { [2] = typeof(Gato) })));
            Assert.IsType<Perro>(JsonSerializer.Deserialize<Animal>("{\"tipo\":true}", Opciones(new Dictionary<bool, Type> { [true] = typeof(Perro) })));
        }

        [Fact]
        public void DosDiscriminadoresEligenPorLosParesPresentes()
        {
            // Each dictionary key is a set of (name, value) pairs. A type is chosen when its pairs
            // appear in the JSON, and Otro is the fallback.
            var v_opciones = new JsonSerializerOptions { Converters = { ConversorPorDiscriminador<Animal>.ParaDiscriminadores("tipo", "raza", new Dictionary<(string, string)[], Type> {
                [new[] { ("tipo", "perro"), ("raza", "x") }] = typeof(Perro),
                [new[] { ("tipo", "gato") }] = typeof(Gato)
            }, typeof(Otro)) } };

            Assert.IsType<Perro>(JsonSerializer.Deserialize<Animal>("{\"tipo\":\"perro\",\"raza\":\"x\"}", v_opciones));
            Assert.IsType<Gato>(JsonSerializer.Deserialize<Animal>("{\"tipo\":\"gato\"}", v_opciones));
            // "perro" alone lacks ("raza","x") and is not "gato", so neither entry matches and the
            // fallback Otro is used.
            Assert.IsType<Otro>(JsonSerializer.Deserialize<Animal>("{\"tipo\":\"perro\"}", v_opciones));
            v_opciones = new JsonSerializerOptions { Converters = { ConversorPorDiscriminador<Animal>.ParaDiscriminadores("tipo", "raza", new Dictionary<(string, string)[], Type>()) } };
            // With an empty map and no default, the two-discriminator form throws
            // NotSupportedException rather than JsonException.
            Assert.Throws<NotSupportedException>(() => JsonSerializer.Deserialize<Animal>("{\"tipo\":\"perro\"}", v_opciones));
        }

        [Fact]
        public void SecretoSeLeeYSeEscribeOculto()
        {
            var v_opciones = new JsonSerializerOptions { Converters = { new ConversorSecreto() } };

            var resultado = JsonSerializer.Deserialize<Cuenta>("{\"Usuario\":\"ana\",\"Clave\":\"1234\"}", v_opciones);

            Assert.Equal("1234", (string)resultado.Clave);
            // The four-character value is written as ten asterisks, while the object still holds
            // "1234".
            Assert.Equal("{\"Usuario\":\"ana\",\"Clave\":\"**********\"}", JsonSerializer.Serialize(resultado, v_opciones));
        }

        [Fact]
        public void DynamicLeeCadaTipoDeValor()
        {
            var v_opciones = new JsonSerializerOptions { Converters = { new ConversorDynamic() } };

            // Traced results: objects become ExpandoObject, and arrays become object[]. 1 fits
            // int, but 3000000000 exceeds int.MaxValue, so it is read as long. 1.5 is read as
            // double. The ISO date string becomes DateTime, other strings stay string, and nested
            // objects become ExpandoObject too.
            dynamic resultado = JsonSerializer.Deserialize<object>("{\"a\":1,\"b\":[3000000000,1.5,true,null],\"c\":\"2020-01-02T03:04:05\",\"d\":\"x\",\"e\":{\"f\":false}}", v_opciones);

            Assert.IsType<ExpandoObject>(resultado);
            Assert.Equal(1, resultado.a);
            Assert.Equal(new object[] { 3000000000L, 1.5, true, null }, (object[])resultado.b);
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), resultado.c);
            Assert.Equal("x", resultado.d);
            Assert.False(resultado.e.f);
        }

        [Fact]
        public void DynamicEscribeEnumeradosDiccionariosListasObjetosYSecretos()
        {
            // Both converters are registered, so the Secreto inside Cuenta is masked even when
            // ConversorDynamic writes the surrounding object.
            var v_opciones = new JsonSerializerOptions { Converters = { new ConversorDynamic(), new ConversorSecreto() } };
            var v_valor = new {
                Dia = DayOfWeek.Monday,
                Mapa = new Dictionary<string, object> { ["k"] = 1 },
                Lista = new List<int> { 1, 2 },
                Cuenta = new Cuenta { Usuario = "ana", Clave = (Secreto)"1234" },
                Ordenado = new SortedDictionary<string, int> { ["k"] = 2 },
                Par = new KeyValuePair<string, int>("k", 3),
                Punto = new Punto { X = 4 }
            };

            // Traced output: Monday is written as its number 1. Both dictionary kinds are written
            // as objects, the list as an array, and KeyValuePair as Key and Value. Punto writes
            // only X and leaves out its static Origen.
            Assert.Equal("{\"Dia\":1,\"Mapa\":{\"k\":1},\"Lista\":[1,2],\"Cuenta\":{\"Usuario\":\"ana\",\"Clave\":\"**********\"},\"Ordenado\":{\"k\":2},\"Par\":{\"Key\":\"k\",\"Value\":3},\"Punto\":{\"X\":4}}", JsonSerializer.Serialize<object>(v_valor, v_opciones));
        }
    }
}
