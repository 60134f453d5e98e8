/*
 * Wraps a string that can be created or read back only through explicit casts, so it never
 * converts silently.
 */
namespace Dalrazo.Modelos
{
    public class Secreto
    {
        private readonly string valor;

        private Secreto(string p_valor)
        {
            valor = p_valor;
        }

        public static explicit operator Secreto(string p_valor) => new Secreto(p_valor);

        public static explicit operator string(Secreto p_secreto) => p_secreto.valor;
    }
}
