/*
 * Link matching modes with fixed numeric values zero, one and two.
 */
namespace System.Windows.Controls
{
    public enum LinkMatchMethod
    {
        ByLinkPattern = 0,
        ByUriPattern = 1,
        ByUriAndLinkPattern = 2
    }
}
