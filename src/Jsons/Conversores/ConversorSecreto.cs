/*
 * Converts Secreto values to and from JSON. Reading takes the JSON string after any comment tokens
 * and casts it to Secreto. Writing always emits a fixed mask, so the secret text never reaches the
 * output.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalrazo.Modelos;

namespace Dalrazo.Jsons.Conversores
{

    public class ConversorSecreto : JsonConverter<Secreto>
    {
        public override Secreto Read(ref Utf8JsonReader p_lector, Type p_tipoDestino, JsonSerializerOptions p_opciones)
        {            
            SaltaComentarios(ref p_lector);
            string v_secreto = p_lector.GetString();
            return (Secreto)v_secreto;
        }
        /// <summary>
        /// Advances past comment tokens; returns false if the data ends first.
        /// </summary>
        private bool SaltaComentarios(ref Utf8JsonReader p_lector)
        {
            while (p_lector.TokenType == JsonTokenType.Comment)
            {
                if (p_lector.Read() == false)
                {
                    return false;
                }
            }            
            return true;
        }        
        public override void Write(Utf8JsonWriter p_escritor, Secreto p_valor, JsonSerializerOptions p_opciones)
        {
            p_escritor.WriteStringValue("**********");
        }
    }

}
