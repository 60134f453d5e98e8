/*
 * Lists the six JSON Patch operation kinds that "op" values map to.
 */
namespace Dalrazo.Jsons.Modelos
{
    public enum TipoDeOperacion
    {
        Add,
        Remove,
        Replace,
        Move,
        Copy,
        Test
    }
}
