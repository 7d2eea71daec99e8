/*
 * Adds one to the click count of the article whose id is in the request; int.Parse keeps the id
 * numeric and throws on missing or non-numeric input.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace blog
{
    public partial class click : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            int id = int.Parse(Request["id"]);
            DBHelper.Instance.ExeNonquery("update article set click=click+1 where id="+id);
        }
    }
}
