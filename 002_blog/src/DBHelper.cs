/*
 * The site's one door to SQL Server. Every call opens its own connection from the connection
 * string "connectionString" in web.config, read each time, so the installer's rewrite takes effect.
 */
using System.Data;
using System.Data.SqlClient;
using System.Web.Configuration;

/// <summary>
/// Holds no state of its own besides the shared Instance. Every public method opens its own
/// connection. ExeDataSet, ExeNonquery and ExeScalar close theirs before returning; ExeDataReader
/// hands its connection to the returned reader.
/// </summary>
public class DBHelper
{
    public static readonly DBHelper Instance = new DBHelper();

    private SqlConnection Open()
    {
        // The indexer returns null when web.config has no "connectionString" entry, so this line
        // throws before any connection is attempted.
        SqlConnection conn = new SqlConnection(WebConfigurationManager.ConnectionStrings["connectionString"].ConnectionString);
        conn.Open();
        return conn;
    }

    private static SqlCommand Command(SqlConnection conn, string sql, SqlParameter[] ps)
    {
        SqlCommand cmd = new SqlCommand(sql, conn);
        if (ps != null)
        {
            // Parameters are attached only when an array is given. A SqlParameter can belong to
            // one command's collection at a time, so callers need a fresh array for each call.
            cmd.Parameters.AddRange(ps);
        }
        return cmd;
    }

    //执行sql，每个结果集一张表
    public DataSet ExeDataSet(string sql)
    {
        DataSet ds = new DataSet();
        using (SqlConnection conn = Open())
        using (SqlDataAdapter da = new SqlDataAdapter(sql, conn))
        {
            // The connection is already open, so Fill leaves it open for the using block to close.
            // The tables are named Table, Table1 and so on, in result-set order.
            da.Fill(ds);
        }
        return ds;
    }

    public int ExeNonquery(string sql, SqlParameter[] ps = null)
    {
        using (SqlConnection conn = Open())
        using (SqlCommand cmd = Command(conn, sql, ps))
        {
            // Returns the count of affected rows. The using blocks close the connection even when
            // the statement throws.
            return cmd.ExecuteNonQuery();
        }
    }

    public object ExeScalar(string sql)
    {
        using (SqlConnection conn = Open())
        using (SqlCommand cmd = Command(conn, sql, null))
        {
            // Returns null when the query yields no rows and DBNull.Value when the first cell
            // holds SQL NULL, so callers have to handle both.
            return cmd.ExecuteScalar();
        }
    }

    //读取器关闭时连接一起关闭
    public SqlDataReader ExeDataReader(string sql, SqlParameter[] ps)
    {
        SqlConnection conn = Open();
        // Nothing here closes the connection, so the caller must close or dispose the returned
        // reader.
        return Command(conn, sql, ps).ExecuteReader(CommandBehavior.CloseConnection);
    }
}
