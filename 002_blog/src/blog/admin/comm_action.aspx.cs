/*
 * Deletes or approves the comment with the given id, chosen by t=del or t=setpass. The id goes
 * through int.Parse before it is appended to the SQL, so non-numeric input throws, and any other t
 * value does nothing.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace blog.admin
{
    public partial class comm_action : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (Request.QueryString["t"] == "del")
            {
                DBHelper.Instance.ExeNonquery("delete from comments where id=" + int.Parse(Request["id"]));
            }
            else if (Request.QueryString["t"] == "setpass")
            {
                DBHelper.Instance.ExeNonquery("update comments set ispass=1  where id=" + int.Parse(Request["id"]));
            }
        }
    }
}
