/*
 * Serves an article's comments. A GET with t=getcomm returns one page of approved comments for the
 * article id as JSON text. A POST stores a new comment whose approval flag comes from the
 * comment_pass app setting. Only rows saved with ispass=1 are listed later.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using System.Data.SqlClient;

namespace blog
{
    public class comment : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            //日志的id
            int blogid = 0;
            string sql = "";
            //如果是get方法
            if (Request.HttpMethod.ToUpper() == "GET" && Request["t"] == "getcomm")
            {
                int pageIndex = 1;
                // Ten comments per page; the page index is 1-based.
                int pageSize = 10;
                //传分页参数
                if (Request.Params["pageIndex"] != null)
                {
                    pageIndex = int.Parse(Request.Params["pageIndex"]);
                }

                blogid = int.Parse(Request["id"]);
                
                //aid 为日志的id
                sql = @"
                declare @startRowIndex int 
                declare @pageIndex int 
                declare @pageSize int 
                declare @aid int 
                set @pageIndex=" + pageIndex + " ";
                sql += " set @aid=" + blogid + " ";
                sql += " set @pageSize=" + pageSize + " ";
                // The 1-based page index becomes a 1-based start row. Page 3 gives (3-1)*10+1 =
                // 21, and the outer select below keeps rows 21 through 30, newest id first.
                sql += @"
            set @pageIndex=@pageIndex-1 
            set @startRowIndex=@pageIndex*@pageSize+1;
 
            WITH News AS
            ( 
            select ROW_NUMBER() OVER (ORDER BY id desc  ) as RowNum , 
            * from comments where ispass=1 and aid=@aid   
            )  ";
               sql += " select *   from  News where RowNum BETWEEN @startRowIndex AND (@startRowIndex + @pageSize-1)   order by id desc  ";
                DataSet ds = DBHelper.Instance.ExeDataSet(sql);

                Response.ContentType = "text/plain";
                // Each row of the page becomes one JSON object keyed by column name, and an empty
                // page gives an empty array.
                Response.Write(Newtonsoft.Json.JsonConvert.SerializeObject(ds.Tables[0]));
            }

            //提交评论
            if (Request.HttpMethod.ToUpper() == "POST")
            {

                //昵称
                string nickname = HttpUtility.HtmlEncode(Server.UrlDecode(Request["nickname"]));
                //评论内容
                string comment = HttpUtility.HtmlEncode(Server.UrlDecode(Request["comment"]));

                blogid = int.Parse(Request["id"]);

                // The configured value is stored as ispass. Unless it is 1, the new comment stays
                // out of the GET listing.
                string ispass = System.Web.Configuration.WebConfigurationManager.AppSettings["comment_pass"];


                sql = "insert into comments (aid, nickname,contents,ispass) values (@aid,@nickname,@comment,@ispass)";

                SqlParameter[] parameter = new SqlParameter[4];
                parameter[0] = new SqlParameter("@aid", blogid);
                parameter[1] = new SqlParameter("@nickname", nickname);
                parameter[2] = new SqlParameter("@comment", comment);
                parameter[3] = new SqlParameter("@ispass", ispass);
                DBHelper.Instance.ExeNonquery(sql, parameter);

            }
        }
    }
}
