/*
 * Tests RutaJson on a small Nodo tree: reading, updating, inserting and removing by path, equality
 * that ignores case, and the rule that a path starts with a slash. It also tests how
 * RutaJsonRelativa resolves against a reference path.
 */
using System;
using System.Linq;
using Dalrazo.Jsons.Modelos;
using Xunit;

namespace Dalrazo.Jsons.Tests
{
    public class RutaJsonTests
    {
        public class Nodo { public string Nombre { get; set; } public Nodo[] Hijos { get; set; } }

        private static Nodo Arbol() => new Nodo { Nombre = "raiz", Hijos = new[] { new Nodo { Nombre = "uno" }, new Nodo { Nombre = "dos" } } };

        [Fact]
        public void RutaLeeYCambiaValoresPorSusSegmentos()
        {
            var v_arbol = Arbol();

            // Numeric segments become int, and name segments keep their text.
            Assert.Equal(new object[] { "hijos", 1, "nombre" }, new RutaJson("/hijos/1/nombre").Segmentos);
            Assert.Equal("dos", RutaJson.DameValor(v_arbol, "/hijos/1/nombre"));
            Assert.Equal("otro", ((Nodo)RutaJson.ActualizaValor(v_arbol, "/hijos/0/nombre", "otro")).Hijos[0].Nombre);
            Assert.Null(((Nodo)RutaJson.EliminaValor(v_arbol, "/nombre")).Nombre);
            // Inserting at index 1 shifts "dos" to index 2, while removing an index shortens the
            // array.
            Assert.Equal(new[] { "uno", "tres", "dos" }, ((Nodo)RutaJson.InsertaValor(v_arbol, "/hijos/1", new Nodo { Nombre = "tres" })).Hijos.Select(p_hijo => p_hijo.Nombre));
            Assert.Equal("dos", ((Nodo)RutaJson.EliminaValor(v_arbol, "/hijos/0")).Hijos.Single().Nombre);
            // Each earlier call returned a changed copy, so the original tree still holds "uno".
            Assert.Equal("uno", v_arbol.Hijos[0].Nombre);
            // A property the type lacks throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => RutaJson.DameValor(v_arbol, "/noExiste"));
        }

        [Fact]
        public void RutasSeComparanSinMayusculasYDebenEmpezarPorBarra()
        {
            Assert.True(new RutaJson("/Hijos/0") == new RutaJson("/hijos/0"));
            Assert.True(new RutaJson("/hijos/0") != new RutaJson("/hijos/1"));
            Assert.ThrowsAny<ArgumentException>(() => new RutaJson("hijos"));
        }

        [Fact]
        public void RutaRelativaSeEvaluaDesdeSuReferencia()
        {
            // The leading number counts segments to climb from the reference path "/a/b". Climbing
            // 1 leaves "/a", Evalua appends "/c" to give "/a/c", and EvaluaClave returns the last
            // remaining segment "a".
            var v_relativa = RutaJsonRelativa.Crea("1/a/b");

            Assert.Equal(new RutaJson("/a/c"), v_relativa.Evalua("/c"));
            Assert.Equal("a", v_relativa.EvaluaClave());
            Assert.Equal(new RutaJson("/x/y"), new RutaJson("/x/y/z").Relativa(1).Evalua());
            // Climbing 1 from "/x/0/y" leaves "/x/0", so the key is the int 0.
            Assert.Equal(0, RutaJsonRelativa.Crea(1, "/x/0/y").EvaluaClave());
            Assert.Equal(new RutaJson("/x"), RutaJsonRelativa.Crea("0").Evalua("/x"));
            // A relative path without a leading count throws ArgumentException.
            Assert.Throws<ArgumentException>(() => RutaJsonRelativa.Crea("a/b"));
        }
    }
}
