/*
 * Integration tests that run DBHelper against three back ends. MySQL is reached at an address
 * taken from ZV_MYSQL_* environment variables, with local defaults. SQL Server is a TDS listener
 * started in-process on a free port and backed by SQLite files in a temporary folder. Oracle
 * settings use a fresh temporary path as the service name. Register gives each test its own
 * Guid-suffixed key in the shared singleton, and Params turns name/value pairs into SCDbParamter
 * lists. The cases cover a create–insert–select–delete round trip, the keyless overloads,
 * duplicate keys, failing statements, unreachable servers and connection reuse in the pool.
 */
using SqlServerStandIn;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Xunit;

// DBHelper 是单例，连接表不是线程安全的：测试依次运行，每个测试用自己的 key
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenmeVio.Database.Tests
{
    public class DBHelperTests
    {
        /// <summary>
        /// Reads the variable and falls back to the given default only when the variable is unset.
        /// </summary>
        static string Env(string name, string value) => Environment.GetEnvironmentVariable(name) ?? value;

        static readonly string MySqlHost = Env("ZV_MYSQL_HOST", "127.0.0.1");
        static readonly int MySqlPort = int.Parse(Env("ZV_MYSQL_PORT", "3306"));
        static readonly string MySqlDb = Env("ZV_MYSQL_DB", "zenmevio_test");
        static readonly string MySqlUser = Env("ZV_MYSQL_USER", "zenmevio");
        static readonly string MySqlPwd = Env("ZV_MYSQL_PWD", "zenmevio");
        /// <summary>
        /// A new path under the temp folder for each run; Register passes it as the Oracle service
        /// name.
        /// </summary>
        static readonly string OracleService = Path.Combine(Path.GetTempPath(), "zv-oracle-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The listener starts once, when the class is first used; port 0 lets the OS pick a free
        /// port, which Start returns for the SqlServer registrations.
        /// </summary>
        static readonly int SqlServerPort = TdsServer.Start(0, Directory.CreateTempSubdirectory("zv-sqlserver").FullName);

        readonly DBHelper helper = DBHelper.GetInstance();

        static string NewKey(string name) => name + "-" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// The Oracle branch uses the overload without a port, so the service path sits where the
        /// other branches pass the database name.
        /// </summary>
        string Register(SCDbType type, int poolSize = 5)
        {
            string key = NewKey(type.ToString());
            if(type == SCDbType.MySQL)
                helper.SetConnectionConfig(key, type, MySqlHost, MySqlPort, MySqlDb, MySqlUser, MySqlPwd, poolSize);
            else if(type == SCDbType.SqlServer)
                helper.SetConnectionConfig(key, type, "127.0.0.1", SqlServerPort, "zvtest", "sa", "secret", poolSize);
            else
                helper.SetConnectionConfig(key, type, "127.0.0.1", OracleService, "scott", "tiger", poolSize);
            return key;
        }

        static List<SCDbParamter> Params(string prefix, params object[] nameValues)
        {
            var list = new List<SCDbParamter>();
            // Values are read in name/value pairs, so ("@", "id", 7) gives one parameter named @id
            // with value 7.
            for(int i = 0; i < nameValues.Length; i += 2)
                list.Add(new SCDbParamter { ParameterName = prefix + nameValues[i], ParameterValue = nameValues[i + 1] });
            return list;
        }

        [Theory]
        [InlineData(SCDbType.MySQL, "@")]
        [InlineData(SCDbType.SqlServer, "@")]
        [InlineData(SCDbType.Oracle, ":")]
        public void RoundTrip(SCDbType type, string p)
        {
            string key = Register(type);
            string table = "zv_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.True(helper.TestConnction(key));

            helper.ExecuteNonQuery(key, "create table " + table + " (id int, name varchar(20))");
            // One statement inserts three rows through six named parameters, so 3 is expected; the
            // Chinese names check that non-ASCII text survives each driver.
            int inserted = helper.ExecuteNonQuery(key, "insert into " + table + " (id, name) values (" + p + "a, " + p + "x), (" + p + "b, " + p + "y), (" + p + "c, " + p + "z)",
                Params(p, "a", 1, "x", "一", "b", 2, "y", "二", "c", 3, "z", "三"));
            Assert.Equal(3, inserted);

            DataTable all = helper.ExecuteQuery(key, "select id, name from " + table + " order by id").Tables[0];
            Assert.Equal(3, all.Rows.Count);
            Assert.Equal(3, Convert.ToInt32(all.Rows[2]["id"]));
            Assert.Equal("二", all.Rows[1]["name"]);

            // The filter binds id = 2, so exactly one row, "二", is expected.
            DataTable one = helper.ExecuteQuery(key, "select name from " + table + " where id = " + p + "id", Params(p, "id", 2)).Tables[0];
            Assert.Single(one.Rows);
            Assert.Equal("二", one.Rows[0][0]);

            // Ids 2 and 3 match id > 1, hence 2.
            Assert.Equal(2, helper.ExecuteNonQuery(key, "delete from " + table + " where id > 1"));
            helper.ExecuteNonQuery(key, "drop table " + table);
        }

        [Fact]
        public void DefaultOverloadsUseDefaultPort()
        {
            // 不带端口时 MySQL 用 3306
            helper.SetConnectionConfig(SCDbType.MySQL, MySqlHost, MySqlDb, MySqlUser, MySqlPwd);
            string table = "zv_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.True(helper.TestConnction());
            helper.ExecuteNonQuery("create table " + table + " (id int)");
            Assert.Equal(1, helper.ExecuteNonQuery("insert into " + table + " values (@id)", Params("@", "id", 7)));
            Assert.Equal(1, helper.ExecuteQuery("select * from " + table).Tables[0].Rows.Count);
            Assert.Equal(7, Convert.ToInt32(helper.ExecuteQuery("select id from " + table + " where id = @id", Params("@", "id", 7)).Tables[0].Rows[0][0]));
            // A drop table changes no rows, so 0 is expected.
            Assert.Equal(0, helper.ExecuteNonQuery("drop table " + table));
        }

        [Fact]
        public void SameKeyTwiceIsRefused()
        {
            string key = Register(SCDbType.Oracle);
            // Registering an existing key again, even with another database type, must fail with
            // an SCException that wraps an ArgumentException.
            var ex = Assert.Throws<SCException>(() => helper.SetConnectionConfig(key, SCDbType.MySQL, MySqlHost, MySqlDb, MySqlUser, MySqlPwd));
            Assert.Equal("设置连接参数失败", ex.Message);
            Assert.IsType<ArgumentException>(ex.InnerException);
        }

        [Theory]
        [InlineData(SCDbType.MySQL)]
        [InlineData(SCDbType.SqlServer)]
        [InlineData(SCDbType.Oracle)]
        public void BadStatementThrowsAndKeyStaysUsable(SCDbType type)
        {
            // With a pool size of 1, the final query succeeds only if the key still works after
            // both failed statements.
            string key = Register(type, 1);
            Assert.Equal("执行异常", Assert.Throws<SCException>(() => helper.ExecuteQuery(key, "select * from no_such_table")).Message);
            Assert.Equal("执行异常", Assert.Throws<SCException>(() => helper.ExecuteNonQuery(key, "delete from no_such_table", Params("@", "id", 1))).Message);
            // The Oracle case needs a FROM in every SELECT, hence dual; the other two accept a
            // bare select 1.
            Assert.Equal(1, Convert.ToInt32(helper.ExecuteQuery(key, type == SCDbType.Oracle ? "select 1 from dual" : "select 1").Tables[0].Rows[0][0]));
        }

        [Fact]
        public void UnreachableServerFailsInsteadOfLooping()
        {
            // 密码错误
            string badPwd = NewKey("mysql-pwd");
            helper.SetConnectionConfig(badPwd, SCDbType.MySQL, MySqlHost, MySqlPort, MySqlDb, MySqlUser, MySqlPwd + "-wrong");
            Assert.Equal("执行异常", Assert.Throws<SCException>(() => helper.ExecuteQuery(badPwd, "select 1")).Message);
            Assert.False(helper.TestConnction(badPwd));

            // 端口上没有服务器：端口必须真的用上
            string badPort = NewKey("mysql-port");
            // Nothing listens on port 1, so this call fails only if the given port is really used
            // for the connection.
            helper.SetConnectionConfig(badPort, SCDbType.MySQL, MySqlHost, 1, MySqlDb, MySqlUser, MySqlPwd);
            Assert.Throws<SCException>(() => helper.ExecuteNonQuery(badPort, "select 1"));

            string sqlServerPort = NewKey("sqlserver-port");
            helper.SetConnectionConfig(sqlServerPort, SCDbType.SqlServer, "127.0.0.1", 1, "zvtest", "sa", "secret");
            Assert.False(helper.TestConnction(sqlServerPort));
        }

        [Fact]
        public void PoolReusesConnectionAndReplacesKilledOne()
        {
            string key = Register(SCDbType.MySQL, 1);
            string other = Register(SCDbType.MySQL);
            // connection_id() returns MySQL's id for the current session, so equal values mean the
            // same pooled connection was used again.
            Func<long> id = () => Convert.ToInt64(helper.ExecuteQuery(key, "select connection_id()").Tables[0].Rows[0][0]);

            long first = id();
            Assert.Equal(first, id());
            // Killing that session through another key means the next query on the size-1 pool
            // must get a new connection, which is then reused.
            helper.ExecuteNonQuery(other, "kill " + first);
            long second = id();
            Assert.NotEqual(first, second);
            Assert.Equal(second, id());

            // Oracle 替身是 SQLite：临时表只在建它的连接里可见，池子复用了连接才查得到
            string oracle = Register(SCDbType.Oracle, 1);
            helper.ExecuteNonQuery(oracle, "create temp table zv_session (id int)");
            // Querying the temp table succeeds only on the connection that created it; the result
            // is empty because no rows were inserted.
            Assert.Empty(helper.ExecuteQuery(oracle, "select id from zv_session").Tables[0].Rows);
        }
    }
}
