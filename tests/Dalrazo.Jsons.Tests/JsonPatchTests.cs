/*
 * Tests JsonPatchOperacion reading, writing and equality, and the Aplica, Extrae and ExtraeObjeto
 * extensions. The options use Web defaults with a camelCase enum converter, so paths use lowercase
 * property names and "op" holds strings such as "move".
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalrazo.Jsons.Modelos;
using Xunit;

namespace Dalrazo.Jsons.Tests
{
    public class JsonPatchTests
    {
        public class Direccion { public string Calle { get; set; } public int Numero { get; set; } }
        public class Persona { public string Nombre { get; set; } public int Edad { get; set; } public Direccion Direccion { get; set; } public string[] Etiquetas { get; set; } }

        private static readonly JsonSerializerOptions opciones = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) } };

        [Fact]
        public void OperacionesSeLeenYSeEscriben()
        {
            var v_texto = "[{\"op\":\"add\",\"path\":\"/a\",\"value\":1},{\"op\":\"remove\",\"path\":\"/b\"},{\"op\":\"replace\",\"path\":\"/c\",\"value\":\"x\"},"
                + "{\"op\":\"move\",\"from\":\"/d\",\"path\":\"/e\"},{\"op\":\"copy\",\"from\":\"/f\",\"path\":\"/g\"},{\"op\":\"test\",\"path\":\"/h\",\"value\":true}]";

            var resultado = JsonSerializer.Deserialize<JsonPatchOperacion[]>(v_texto, opciones);

            // Elements are compared with Equals. The next line shows that the value takes part in
            // that comparison.
            Assert.Equal(new[] { JsonPatchOperacion.Add("/a", 1), JsonPatchOperacion.Remove("/b"), JsonPatchOperacion.Replace("/c", "x"),
                JsonPatchOperacion.Move("/d", "/e"), JsonPatchOperacion.Copy("/f", "/g"), JsonPatchOperacion.Test("/h", true) }, resultado);
            Assert.NotEqual(JsonPatchOperacion.Add("/a", 2), resultado[0]);
            // Move writes value as null and puts from after path.
            Assert.Equal("{\"op\":\"move\",\"path\":\"/e\",\"value\":null,\"from\":\"/d\"}", JsonSerializer.Serialize(resultado[3], opciones));
        }

        [Fact]
        public void AplicaDevuelveUnaCopiaCambiadaYDejaElOriginal()
        {
            var v_original = new Persona { Nombre = "Ana", Edad = 30, Direccion = new Direccion { Calle = "Mayor", Numero = 1 }, Etiquetas = new[] { "a", "b" } };
            // Trace: the replaces and the add give etiquetas a,b,c. The copy inserts a at index 1,
            // giving a,a,b,c. The move inserts Mayor at index 0 and clears Calle. Removing edad
            // resets it to 0, and removing index 2 leaves Mayor,a,b,c.
            var v_operaciones = new[] {
                JsonPatchOperacion.Replace("/nombre", "Eva"),
                JsonPatchOperacion.Replace("/direccion/numero", 7),
                JsonPatchOperacion.Add("/etiquetas/2", "c"),
                JsonPatchOperacion.Copy("/etiquetas/0", "/etiquetas/1"),
                JsonPatchOperacion.Move("/direccion/calle", "/etiquetas/0"),
                JsonPatchOperacion.Remove("/edad"),
                JsonPatchOperacion.Remove("/etiquetas/2")
            };

            var resultado = v_operaciones.Aplica(v_original);

            Assert.Equal("Eva", resultado.Nombre);
            Assert.Equal(0, resultado.Edad);
            Assert.Equal(7, resultado.Direccion.Numero);
            Assert.Null(resultado.Direccion.Calle);
            Assert.Equal(new[] { "Mayor", "a", "b", "c" }, resultado.Etiquetas);
            Assert.Equal("Ana", v_original.Nombre);
            Assert.Equal("Mayor", v_original.Direccion.Calle);
            Assert.Equal(new[] { "a", "b" }, v_original.Etiquetas);
            // Aplica rejects test operations with NotSupportedException, even when the test would
            // pass.
            Assert.Throws<NotSupportedException>(() => new[] { JsonPatchOperacion.Test("/nombre", "Ana") }.Aplica(v_original));
        }

        [Fact]
        public void ExtraeDaElTestYElUltimoReplace()
        {
            var v_operaciones = new[] { JsonPatchOperacion.Test("/edad", 30), JsonPatchOperacion.Replace("/edad", 31), JsonPatchOperacion.Replace("/edad", 32) };

            // Test 30 followed by replaces 31 and 32 yields (true, 30, 32), so the last replace
            // wins. A path with no operations yields (false, 0, 0).
            Assert.Equal((true, 30, 32), v_operaciones.Extrae<int>("/edad"));
            Assert.Equal((false, 0, 0), v_operaciones.Extrae<int>("/nombre"));
            // A test placed after a replace on the same path throws NotSupportedException.
            Assert.Throws<NotSupportedException>(() => new[] { JsonPatchOperacion.Replace("/edad", 31), JsonPatchOperacion.Test("/edad", 30) }.Extrae<int>("/edad"));
        }

        [Fact]
        public void ExtraeObjetoRepartePorPropiedades()
        {
            // Replacing a whole object is split into one tuple per property: path, name, flag,
            // tested value and new value. Numero takes its tested value 2 from the test on
            // "/direccion/Numero". Calle has no test, so its tested value is null.
            var v_operaciones = new[] { JsonPatchOperacion.Test("/direccion/Numero", 2), JsonPatchOperacion.Replace("/direccion", new Direccion { Calle = "Mayor", Numero = 1 }) };

            var resultado = v_operaciones.ExtraeObjeto("/direccion");

            Assert.Equal(new (string, string, bool, object, object)[] {
                ("/direccion/Numero", "Numero", true, 2, 1),
                ("/direccion/Calle", "Calle", true, null, "Mayor")
            }, resultado);
            // A remove produces no entries.
            Assert.Empty(new[] { JsonPatchOperacion.Remove("/direccion") }.ExtraeObjeto("/direccion"));
        }
    }
}
