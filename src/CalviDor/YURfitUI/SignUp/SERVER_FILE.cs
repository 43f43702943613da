/*
 * Lists three server documents with fixed numeric values zero through two.
 */
namespace CalviDor.YURfitUI.SignUp
{
    internal enum SERVER_FILE
    {
        TOS = 0,
        PP = 1,
        EULA = 2
    }
}
