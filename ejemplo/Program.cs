/*
 * Runs three converters against one shared options object: it applies a JSON Patch to a Persona
 * and gets back a changed copy, it reads Figura subclasses picked by a "tipo" discriminator, and
 * it reads a Secreto and writes it hidden. Every Deserialize and Serialize call below relies on
 * the converters registered in that single options object.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalrazo.Jsons.Conversores;
using Dalrazo.Jsons.Modelos;
using Dalrazo.Modelos;

// Web defaults read property names without regard to case and write them in camelCase, which is
// why the paths say "/nombre" and "/etiquetas". The camelCase enum converter maps "op":"replace"
// to an enum member.
var v_opciones = new JsonSerializerOptions(JsonSerializerDefaults.Web)
{
    Converters =
    {
        new JsonStringEnumConverter(JsonNamingPolicy.CamelCase),
        new ConversorSecreto(),
        ConversorPorDiscriminador<Figura>.ParaDiscriminador("tipo", new Dictionary<string, Type> { ["circulo"] = typeof(Circulo), ["cuadrado"] = typeof(Cuadrado) })
    }
};

// Un documento JSON Patch aplicado a un modelo: el original no cambia.
var v_persona = new Persona { Nombre = "Ana", Edad = 30, Etiquetas = new[] { "a", "b" } };
// The operations run in order. The tests show that copy inserts at its target index, so etiquetas
// goes from a,b to a,b,c and then to Eva,a,b,c, because the copy reads nombre after it has been
// replaced.
var v_operaciones = JsonSerializer.Deserialize<JsonPatchOperacion[]>(
    "[{\"op\":\"replace\",\"path\":\"/nombre\",\"value\":\"Eva\"},{\"op\":\"add\",\"path\":\"/etiquetas/2\",\"value\":\"c\"},{\"op\":\"copy\",\"from\":\"/nombre\",\"path\":\"/etiquetas/0\"}]",
    v_opciones);
// Aplica returns a new object, so the next line still prints Ana.
var v_cambiada = v_operaciones.Aplica(v_persona);
Console.WriteLine("Original:  " + JsonSerializer.Serialize(v_persona, v_opciones));
Console.WriteLine("Parcheada: " + JsonSerializer.Serialize(v_cambiada, v_opciones));

// Subclases elegidas por el discriminador "tipo".
var v_figuras = JsonSerializer.Deserialize<Figura[]>("[{\"tipo\":\"circulo\",\"radio\":2},{\"tipo\":\"cuadrado\",\"lado\":3}]", v_opciones);
// Serializing as object makes System.Text.Json use the runtime type, so Radio and Lado are
// written.
foreach (var v_figura in v_figuras)
    Console.WriteLine($"Figura: {v_figura.GetType().Name} {JsonSerializer.Serialize<object>(v_figura, v_opciones)}");

// Un secreto se lee y se escribe oculto.
var v_cuenta = JsonSerializer.Deserialize<Cuenta>("{\"usuario\":\"ana\",\"clave\":\"1234\"}", v_opciones);
Console.WriteLine("Cuenta: " + JsonSerializer.Serialize(v_cuenta, v_opciones));

public class Persona { public string Nombre { get; set; } public int Edad { get; set; } public string[] Etiquetas { get; set; } }
public class Figura { public string Tipo { get; set; } }
public class Circulo : Figura { public double Radio { get; set; } }
public class Cuadrado : Figura { public double Lado { get; set; } }
/// <summary>
/// Clave is typed Secreto, so ConversorSecreto reads the plain value and writes it masked.
/// </summary>
public class Cuenta { public string Usuario { get; set; } public Secreto Clave { get; set; } }
