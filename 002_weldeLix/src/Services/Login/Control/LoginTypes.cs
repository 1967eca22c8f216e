/*
 * Names three login kinds, valued 0, 1 and 2 by declaration order.
 */
namespace weldeLix.Services.Login.Control
{
    public enum LoginTypes
    {
        Ralsaren,
        Servicios,
        Custom
    }
}
