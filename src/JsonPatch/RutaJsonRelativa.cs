/*
 * Represents a path given as a number of steps up from a reference path, plus an optional path to
 * append. Evalua drops that many trailing segments from the reference and appends the other path's
 * segments. EvaluaClave returns the segment the steps land on, and Crea parses text such as "2/x"
 * into its step count and tail.
 */
using System;
using System.Linq;

namespace Dalrazo.Jsons.Modelos
{
    public struct RutaJsonRelativa
    {
        public int Pasos { get; private set; }

        public RutaJson RutaDeReferencia { get; private set; }

        private RutaJsonRelativa(int p_pasos, RutaJson p_ruta)
        {
            Pasos = p_pasos;
            RutaDeReferencia = p_ruta;
        }

        public RutaJson Evalua(RutaJson p_ruta)
        {
            // Reference "/a/0/b" with 1 step and "/c" gives segments a, 0, c, that is "/a/0/c". If
            // the steps exceed the segment count, Take yields nothing and only the appended path
            // remains.
            var v_segmentos = RutaDeReferencia.Segmentos.Take(RutaDeReferencia.Segmentos.Length - Pasos).Concat(p_ruta.Segmentos).ToArray();
            var resultado = new RutaJson(v_segmentos);
            return resultado;
        }
        public RutaJson Evalua(string p_ruta) => Evalua(new RutaJson(p_ruta));
        public RutaJson Evalua() => Evalua(RutaJson.Vacia);


        public object EvaluaClave()
        {
            // With reference "/a/0/b" and 1 step, the key is the index 0. When no segment remains,
            // Last throws InvalidOperationException.
            var v_segmento = RutaDeReferencia.Segmentos.Take(RutaDeReferencia.Segmentos.Length - Pasos).Last();
            if (v_segmento is int indice)
                return indice;
            else if (v_segmento is string clave)
                return clave;
            else
                throw new InvalidOperationException($"{v_segmento} debe ser un índice o un nombre de propiedad");
        }

        public static RutaJsonRelativa Crea(int p_pasos, RutaJson p_ruta) => new RutaJsonRelativa(p_pasos, p_ruta);

        public static RutaJsonRelativa Crea(int p_pasos, string p_ruta) => new RutaJsonRelativa(p_pasos, new RutaJson(p_ruta));

        public static RutaJsonRelativa Crea(string p_rutaRelativa)
        {
            if (p_rutaRelativa is null)
                throw new ArgumentNullException(nameof(p_rutaRelativa));

            var v_datos = p_rutaRelativa.AsSpan();

            var v_longitudDelNumero = 0;
            var v_numero = 0;
            // Leading decimal digits accumulate into the step count, so "12/x" gives 12.
            while (v_longitudDelNumero < v_datos.Length && Char.IsDigit(v_datos[v_longitudDelNumero]))
            {
                v_numero = (v_numero * 10) + (v_datos[v_longitudDelNumero] - '0');
                v_longitudDelNumero++;
            }
            if (v_longitudDelNumero == 0)
                throw new ArgumentException("Una ruta relativa debe empezar por un número entero positivo");
            // Text made only of digits has no tail and uses the empty path. Otherwise the
            // remainder must begin with a slash, so "1x" throws from the RutaJson constructor.
            if (v_longitudDelNumero == v_datos.Length)
                return new RutaJsonRelativa(v_numero, RutaJson.Vacia);
            var v_ruta = new RutaJson(v_datos[v_longitudDelNumero..].ToString());
            return new RutaJsonRelativa(v_numero, v_ruta);
        }


    }
}
