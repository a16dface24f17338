/*
 * Three connection states, valued zero, one and two.
 */
namespace ODB
{
    public enum EstatConnexioOPC
    {
        Deshabilitada = 0,
        Desconnectada = 1,
        Connectada = 2
    }
}
