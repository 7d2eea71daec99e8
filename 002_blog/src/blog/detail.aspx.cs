/*
 * Shows one article, chosen by the id query value, together with its category name in a form view;
 * the title is also copied into a hidden field.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;

namespace blog
{
    public class detail : System.Web.UI.Page
    {
        protected HiddenField hf_title;
        protected FormView fv_detail;

        //id
        public int id = 0;

        protected void Page_Load(object sender, EventArgs e)
        {
            id = int.Parse(Request.QueryString["id"]);

            // The left join keeps the article even when its category row is missing. An unknown id
            // leaves Rows empty and answers 404.
            string sql = @" select article.*, catname from article  left join category on article.catid=category.catid  where id=" + id;
            DataSet ds = DBHelper.Instance.ExeDataSet(sql);
            if (ds.Tables[0].Rows.Count == 0)
            {
                Response.StatusCode = 404;
                Response.End();
            }
            hf_title.Value = ds.Tables[0].Rows[0]["title"].ToString();
            fv_detail.DataSource = ds;
            fv_detail.DataBind();
        }

        public string GetTag(string tags)
        {
            return BLL.GetTag(tags);
        }
    }
}
