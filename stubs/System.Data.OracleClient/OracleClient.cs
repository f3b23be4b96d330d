// Oracle 客户端与服务器的替身（stand-in），不是 Oracle 的代码：System.Data.OracleClient 在 .NET 上没有 NuGet 包。
// 只写出 ConnPoolOracle 调用的成员，SQL 与参数交给 SQLite（Microsoft.Data.Sqlite）执行。
// 连接串中的 SERVICE_NAME 决定打开的 SQLite 数据库文件（SERVICE_NAME.db），数据在连接关闭后仍保留；
// HOST、PORT、User ID、Password 不检查。每个连接都有 Oracle 的 DUAL 表；和 Oracle 一样，不带 FROM 的 SELECT 报错。
using Microsoft.Data.Sqlite;
using System.Data.Common;
using System.Text.RegularExpressions;

namespace System.Data.OracleClient
{
    public class OracleConnection : SqliteConnection
    {
        public OracleConnection(string connectionString)
            : base("Data Source=" + Regex.Match(connectionString, @"SERVICE_NAME\s*=\s*([^)]*?)\s*\)").Groups[1].Value + ".db;Pooling=False")
        {
        }

        public override void Open()
        {
            base.Open();
            //Oracle 的 DUAL 表
            using(SqliteCommand cmd = CreateCommand())
            {
                cmd.CommandText = "create temp view if not exists dual as select 'X' as dummy";
                cmd.ExecuteNonQuery();
            }
        }
    }

    public class OracleCommand : SqliteCommand
    {
        public OracleCommand(string commandText, OracleConnection connection) : base(commandText, connection)
        {
        }

        public override SqliteDataReader ExecuteReader(CommandBehavior behavior)
        {
            //与 Oracle 一样：不带 FROM 的 SELECT 是错误的语句
            if(Regex.IsMatch(CommandText, @"^\s*select\b", RegexOptions.IgnoreCase) && !Regex.IsMatch(CommandText, @"\bfrom\b", RegexOptions.IgnoreCase))
            {
                throw new SqliteException("ORA-00923: FROM keyword not found where expected", 1);
            }
            return base.ExecuteReader(behavior);
        }
    }

    public class OracleDataAdapter : DbDataAdapter
    {
        public OracleDataAdapter(OracleCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }
    }
}
