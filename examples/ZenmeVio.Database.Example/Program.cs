/*
 * Runs one pass of the library against the database named on the command line. It registers the
 * settings under the key "example", checks the connection and creates a table named after the
 * current time. It then inserts three rows with parameters, prints them in id order and drops the
 * table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ZenmeVio.Database;

// 用法：dotnet run -- 数据库类型 主机 端口 数据库 用户 密码
// 例如：dotnet run -- MySQL 127.0.0.1 3306 zenmevio_test zenmevio zenmevio
namespace ZenmeVio.Database.Example
{
    class Program
    {
        static void Main(string[] args)
        {
            // Enum.Parse ignores case here, so "mysql" and "MySQL" both work; a name that is not
            // in SCDbType throws before any connection is made.
            SCDbType type = (SCDbType)Enum.Parse(typeof(SCDbType), args[0], true);
            DBHelper helper = DBHelper.GetInstance();
            helper.SetConnectionConfig("example", type, args[1], int.Parse(args[2]), args[3], args[4], args[5]);
            Console.WriteLine("TestConnction: " + helper.TestConnction("example"));

            // Oracle 的参数写作 :name，其余写作 @name
            string p = type == SCDbType.Oracle ? ":" : "@";
            // The HHmmss suffix gives, for example, zv_example_143005 at 14:30:05, so runs in
            // different seconds use different tables.
            string table = "zv_example_" + DateTime.Now.ToString("HHmmss");
            helper.ExecuteNonQuery("example", "create table " + table + " (id int, name varchar(20))");
            int rows = 0;
            string[] names = { "Alice", "Bob", "Carol" };
            for(int i = 0; i < names.Length; i++)
            {
                // The counts returned by the three inserts are summed into rows, and the ids run
                // from 1 to 3 because of i + 1.
                rows += helper.ExecuteNonQuery("example", "insert into " + table + " (id, name) values (" + p + "id, " + p + "name)", new List<SCDbParamter> {
                    new SCDbParamter { ParameterName = p + "id", ParameterValue = i + 1 },
                    new SCDbParamter { ParameterName = p + "name", ParameterValue = names[i] }
                });
            }
            Console.WriteLine("rows affected: " + rows);

            foreach(DataRow row in helper.ExecuteQuery("example", "select id, name from " + table + " order by id").Tables[0].Rows)
            {
                Console.WriteLine(row["id"] + "\t" + row["name"]);
            }
            helper.ExecuteNonQuery("example", "drop table " + table);
        }
    }
}
