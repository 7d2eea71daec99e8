/*
 * Lists articles page by page: all of them, or one category when catid is in the query string. One
 * SQL batch returns the total count and the page's rows joined with their category name. The rows
 * feed the repeater and the count drives the pager label. The page title comes from the first row
 * of the blog configuration.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.Configuration;
using System.Data;
namespace blog
{
    public class _default : System.Web.UI.Page
    {
        protected Repeater rpt_lists;
        protected Label lbl_pg;

        //分类id
        private int catid = 0;
        protected void Page_Load(object sender, EventArgs e)
        {
            if (Request.QueryString["catid"] != null)
            {
                catid = int.Parse(Request.QueryString["catid"]);
            }
            //设置标题内容
            DataSet config = BLL.GetConfig();
            DataRow conf = config.Tables[0].Rows[0];
            //设置页面的标题
            this.Page.Title = conf["blogname"].ToString() + "--power by sitebuilder.example";

            Bind();
        }

        //获得头像
        public string GetAvtor(object avtor)
        {

            if (avtor.ToString() == "")
                return "";
            else
                return "<img src=" + avtor + " class=articleavtor > " ;
        }
        //绑定数据
        public void Bind()
        {
            int currentPage = 1;
            if (Request.QueryString["currentpage"] != null)
            {
                currentPage = int.Parse(Request["currentpage"]);
            }
            //页面大小
            int pageSize = int.Parse(WebConfigurationManager.AppSettings["pagesize"]);


            string sql="";
            //全部数据
            if (catid==0)
            {
                // Rows are numbered newest id first, so with pageSize 10, page 2 keeps idx 11
                // through 20. The inner join drops articles whose catid has no category row,
                // although the count still includes them.
                sql = @"
 select count(*) from article ; 

with Temp as (
select  (ROW_NUMBER() OVER(order by id desc)) as idx, avtor, id,
 title, adddate,click,comment,tags,intro, catid from article 
)
select Temp.*, catname from Temp inner join category on Temp.catid=category.catid where idx between " + ((currentPage-1) * pageSize + 1) + " and " + (currentPage * pageSize);
            }else//分类数据
            {
                sql = @"
 select count(*) from article where catid=" + catid + @" ; 

with Temp as (
select  (ROW_NUMBER() OVER(order by id desc)) as idx, avtor, id,
 title, adddate,click,comment,tags,intro, catid from article where catid=" + catid + @"
)
select Temp.*, catname from Temp inner join category on Temp.catid=category.catid where idx between " + ((currentPage-1) * pageSize + 1) + " and " + (currentPage * pageSize);

            }
            //执行sql
            DataSet ds = DBHelper.Instance.ExeDataSet(sql);
            // Tables[0] is the count from the first statement, and Tables[1] holds the page rows.
            int totalCount = int.Parse(ds.Tables[0].Rows[0][0].ToString());
            //绑定数据
            rpt_lists.DataSource = ds.Tables[1];
            rpt_lists.DataBind();
            lbl_pg.Text = Helper.Pagination(totalCount, pageSize, currentPage, "default.aspx?");
        }

        public string GetTag(string tags)
        {
            return BLL.GetTag(tags);
        }


    }
}
