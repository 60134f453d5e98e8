/*
 * Adds a reverse form of Type.IsAssignableFrom that returns false for a null target type.
 */
using System;

namespace Dalrazo.Jsons.Extensiones
{
    static class ExtensionesDeType
    {
        public static bool IsAssignableTo(this Type fromType, Type targetType) =>
            ((targetType is object) && (targetType.IsAssignableFrom(fromType)));
    }
}
