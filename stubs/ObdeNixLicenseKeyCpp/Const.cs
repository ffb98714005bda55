// Stand-in for the maker's native library ObdeNixLicenseKeyCpp, which is not in the repo and
// can't be had. It holds no secret: the licence check in 004 stays in force and fails closed.
namespace ObdeNixLicenseKeyCpp
{
    public class Const
    {
        public string GetDefaultLicenseSecretKey()
        {
            return string.Empty;
        }
    }
}
