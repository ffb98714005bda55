/*
 * Lists the HTTP authentication modes a request can use.
 */
namespace ObdeNix.Common.Base
{
    public enum HTTP_AUTH_TYPE
    {
        NONE,
        BASIC,
        BEARER,
        BEARER_REFRESH
    }
}
