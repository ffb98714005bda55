/*
 * Defines a single string constant shared across the program.
 */
namespace ObdeNix.Common.Base
{
    public class FQConst
    {
        public const string AutoLoginSecretKey = "<AUTO_LOGIN_SECRET_KEY>";
    }
}
