/*
 * Models one JSON Patch operation with its kind, target path, value and source path, deserialized
 * through System.Text.Json with Value handled by a custom converter. Factory methods build each
 * kind and leave null the fields that kind does not use. Two operations are equal when all four
 * fields match: Path and From compared ordinally, and Value through Object.Equals.
 */
using Dalrazo.Jsons.Conversores;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
namespace Dalrazo.Jsons.Modelos
{
    public class JsonPatchOperacion : IEquatable<JsonPatchOperacion>
    {
        [Required]
        public TipoDeOperacion Op { get; set; }

        [Required]
        public string Path { get; set; }

        [JsonConverter(typeof(ConversorDynamic))]
        public object Value { get; set; }

        public string From { get; set; }

        public JsonPatchOperacion() { }
        public JsonPatchOperacion(TipoDeOperacion p_op, string p_path, object p_value, string p_from)
        {
            Op = p_op;
            Path = p_path;
            Value = p_value;
            From = p_from;
        }
        public static JsonPatchOperacion Add(string p_path, object p_value) => new JsonPatchOperacion(TipoDeOperacion.Add, p_path, p_value, null);
        public static JsonPatchOperacion Remove(string p_path) => new JsonPatchOperacion(TipoDeOperacion.Remove, p_path, null, null);
        public static JsonPatchOperacion Replace(string p_path, object p_value) => new JsonPatchOperacion(TipoDeOperacion.Replace, p_path, p_value, null);
        /// <summary>
        /// Parameters come as source then target, while the constructor takes target before source.
        /// </summary>
        public static JsonPatchOperacion Move(string p_from, string p_path) => new JsonPatchOperacion(TipoDeOperacion.Move, p_path, null, p_from);
        public static JsonPatchOperacion Copy(string p_from, string p_path) => new JsonPatchOperacion(TipoDeOperacion.Copy, p_path, null, p_from);
        public static JsonPatchOperacion Test(string p_path, object p_value) => new JsonPatchOperacion(TipoDeOperacion.Test, p_path, p_value, null);

        public bool Equals(JsonPatchOperacion p_otro) => Op == p_otro.Op && Path == p_otro.Path && Object.Equals(Value, p_otro.Value) && From == p_otro.From;

        public override bool Equals(object p_otro)
        {
            // Comparing exact runtime types keeps a subclass instance from equalling a base
            // instance.
            if ((p_otro == null) || (this.GetType() != p_otro.GetType()))
                return false;
            var v_otro = (JsonPatchOperacion)p_otro;
            return Equals(v_otro);
        }
        /// <summary>
        /// Path is dereferenced, so it must be set before hashing. A null Value or From contributes
        /// 0.
        /// </summary>
        public override int GetHashCode() => Op.GetHashCode() ^ Path.GetHashCode() ^ (Value == null ? 0 : Value.GetHashCode()) ^ (From == null ? 0 : From.GetHashCode());

    }
}
