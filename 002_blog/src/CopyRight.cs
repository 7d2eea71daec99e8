/*
 * Check receives a page and does nothing, since its body is empty.
 */
using System.Web;

public class CopyRight
{
    public static void Check(System.Web.UI.Page page)
    {


    }
}
