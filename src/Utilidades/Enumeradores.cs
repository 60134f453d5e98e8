/*
 * Finds an enum member by its name, ignoring case, by checking each declared name and parsing the
 * one that matches. A name that matches none throws ArgumentException.
 */
using System;

namespace Dalrazo.Utilidades
{
    public static class Enumeradores
    {
        public static object MapeaEnum(string p_nombre, Type p_tipoEnum)
        {
            foreach (string v_nombre in Enum.GetNames(p_tipoEnum))
            {
                // Only declared names are compared, so a numeric string such as "0" never matches,
                // even though Enum.Parse alone would accept it.
                if (v_nombre.Equals(p_nombre, StringComparison.OrdinalIgnoreCase))
                    return Enum.Parse(p_tipoEnum, v_nombre);
            }
            throw new ArgumentException($"{p_nombre} no es un valor de {p_tipoEnum.Name}", nameof(p_nombre));
        }
    }
}
