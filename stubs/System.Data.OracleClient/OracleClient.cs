// Oracle 客户端与服务器的替身（stand-in），不是 Oracle 的代码：System.Data.OracleClient 在 .NET 上没有 NuGet 包。
// 只写出 ConnPoolOracle 调用的成员，SQL 与参数交给 SQLite（Microsoft.Data.Sqlite）执行。
// 连接串中的 SERVICE_NAME 决定打开的 SQLite 数据库文件（SERVICE_NAME.db），数据在连接关闭后仍保留；
// HOST、PORT、User ID、Password 不检查。
using Microsoft.Data.Sqlite;
using System.Data.Common;
using System.Text.RegularExpressions;

namespace System.Data.OracleClient
{
    public class OracleConnection : SqliteConnection
    {
        public OracleConnection(string connectionString)
            : base("Data Source=" + Regex.Match(connectionString, @"SERVICE_NAME\s*=\s*([^)]*?)\s*\)").Groups[1].Value + ".db")
        {
        }
    }

    public class OracleCommand : SqliteCommand
    {
        public OracleCommand(string commandText, OracleConnection connection) : base(commandText, connection)
        {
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
