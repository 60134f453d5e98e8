/*
 * Applies a sequence of JSON Patch operations to a model one after another, giving each operation
 * the model produced by the one before it. Add, remove, replace, move and copy are handed to the
 * static path helpers on RutaJson. Those helpers return rebuilt models rather than changing the
 * input, so the caller must use the returned value.
 */
using System;
using System.Collections.Generic;

namespace Dalrazo.Jsons.Modelos
{
    public static class ExtensionesDeIOperacionJsonPatch
    {
        public static TModelo Aplica<TModelo>(this IEnumerable<JsonPatchOperacion> p_operaciones, TModelo p_modelo)
        {
            TModelo resultado = p_modelo;
            // Operations run in sequence order, and an empty sequence returns the model unchanged.
            foreach(var v_operacion in p_operaciones)
            {
                switch (v_operacion.Op)
                {
                    case TipoDeOperacion.Add:
                        resultado = (TModelo)RutaJson.InsertaValor(resultado, v_operacion.Path, v_operacion.Value);
                        break;

                    case TipoDeOperacion.Remove:
                        resultado = (TModelo)RutaJson.EliminaValor(resultado, v_operacion.Path);
                        break;

                    case TipoDeOperacion.Replace:
                        resultado = (TModelo)RutaJson.ActualizaValor(resultado, v_operacion.Path, v_operacion.Value);
                        break;

                    case TipoDeOperacion.Move:
                        // Move reads the value at From, removes it, then inserts it at Path, so
                        // Path is resolved against the model after removal. For example, moving
                        // /list/0 to /list/2 in a three-element array inserts at index 2 of the
                        // two-element remainder, which is its end.
                        var v_rutaOrigen = new RutaJson(v_operacion.From);
                        var v_valorParaMover = v_rutaOrigen.DameValor(resultado);
                        resultado = (TModelo)v_rutaOrigen.EliminaValor(resultado);
                        resultado = (TModelo)RutaJson.InsertaValor(resultado, v_operacion.Path, v_valorParaMover);
                        break;

                    case TipoDeOperacion.Copy:
                        var v_valorParaCopiar = RutaJson.DameValor(resultado, v_operacion.From);
                        resultado = (TModelo)RutaJson.InsertaValor(resultado, v_operacion.Path, v_valorParaCopiar);
                        break;
                    // Test operations have no case here, so they land in the default and throw
                    // NotSupportedException, as does any other value.
                    default:
                        throw new NotSupportedException();
                }
            }
            return resultado;
        }
    }
}
