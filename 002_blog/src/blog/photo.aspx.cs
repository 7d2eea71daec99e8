/*
 * Shows the photo gallery page by page. One SQL batch returns the photo count and the rows of the
 * current page, newest id first. The rows feed the repeater and the count feeds the pager label.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Configuration;
using System.Data;

namespace blog
{
    public class photo : System.Web.UI.Page
    {
        protected Repeater rpt_lists;
        protected Label lbl_pg;

        protected void Page_Load(object sender, EventArgs e)
        {
            Bind();
        }
        //绑定数据
        public void Bind()
        {
            // currentpage is 1-based; with pagesize 12, page 3 shows idx 25 through 36.
            int currentPage = 1;
            if (Request.QueryString["currentpage"] != null)
            {
                currentPage = int.Parse(Request["currentpage"]);
            }
            //页面大小
            int pageSize = int.Parse(WebConfigurationManager.AppSettings["pagesize"]);


            string sql = @"
 select count(*) from photo ; 

with Temp as (
select  (ROW_NUMBER() OVER(order by id desc)) as idx,   * from photo 
)
select Temp.*  from Temp  where idx between " + ((currentPage - 1) * pageSize + 1) + " and " + (currentPage * pageSize);



            //执行sql
            DataSet ds = DBHelper.Instance.ExeDataSet(sql);
            // Tables[0] holds the count from the first statement, and Tables[1] holds the page
            // rows.
            int totalCount = int.Parse(ds.Tables[0].Rows[0][0].ToString());
            //绑定数据
            rpt_lists.DataSource = ds.Tables[1];
            rpt_lists.DataBind();
            lbl_pg.Text = Helper.Pagination(totalCount, pageSize, currentPage, "photo.aspx?");
        }

    }
}
