/*
 * Keeps one process-wide registry of connection pools keyed by name. Each SetConnectionConfig
 * overload resolves to the keyed, explicit-port version, which creates a MySQL, SQL Server or
 * Oracle pool. Query, non-query and test calls look up the pool by key, or by "default" when no
 * key is given, and forward to its AbstractConnPool methods. A key must be configured before it is
 * used.
 */
using ZenmeVio.Database.DB;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.OracleClient;

namespace ZenmeVio.Database
{
    /// <summary>
    /// Selects which pool subclass SetConnectionConfig creates.
    /// </summary>
    public enum SCDbType
    {
        MySQL,
        SqlServer,
        Oracle
    }

    public class DBHelper
    {
        private DBHelper()
        {
        }

        private static readonly object syncRoot = new object();
        private static DBHelper instance = null;

        /// <summary>
        /// The unlocked check skips the lock once the instance exists. The second check inside the
        /// lock stops two threads that both saw null from each creating an instance.
        /// </summary>
        public static DBHelper GetInstance()
        {
            if(instance == null)
            {
                lock(syncRoot)
                {
                    if(instance == null)
                    {
                        instance = new DBHelper();
                    }
                }
            }
            return instance;
        }

        /// <summary>
        /// Maps each configuration key to its pool. The indexer returns null for an unknown key, so
        /// the lookups below then fail with NullReferenceException.
        /// </summary>
        private Hashtable ConnectorHash = new Hashtable();

        public void SetConnectionConfig(string key, SCDbType dbType, string ip, int port, string dbname, string userID, string userPassword, int poolSize = 5)
        {
            // Hashtable.Add throws on a key that is already present, so a key can be configured
            // only once. That error and the invalid-type error below are both wrapped into
            // SCException with the inner exception kept.
            try
            {
                switch(dbType)
                {
                    case SCDbType.MySQL:
                        ConnectorHash.Add(key, new ConnPoolMySql(ip, port, dbname, userID, userPassword, poolSize));
                        break;
                    case SCDbType.SqlServer:
                        ConnectorHash.Add(key, new ConnPoolSqlServer(ip, port, dbname, userID, userPassword, poolSize));
                        break;
                    case SCDbType.Oracle:
                        ConnectorHash.Add(key, new ConnPoolOracle(ip, port, dbname, userID, userPassword, poolSize));
                        break;
                    default:
                        throw new SCException("无效的数据库类型");
                }
            }
            catch(Exception ex)
            {
                throw new SCException("设置连接参数失败", ex);
            }
        }

        /// <summary>
        /// Registers under the key "default", which the keyless query and test methods use.
        /// </summary>
        public void SetConnectionConfig(SCDbType dbType, string ip, int port, string dbname, string userID, string userPassword, int poolSize = 5)
        {
            SetConnectionConfig("default", dbType, ip, port, dbname, userID, userPassword, poolSize);
        }

        /// <summary>
        /// Fills in each product's usual port: 3306 for MySQL, 1433 for SQL Server, 1521 for
        /// Oracle. An invalid type throws SCException here directly, without wrapping.
        /// </summary>
        public void SetConnectionConfig(string key, SCDbType dbType, string ip, string dbname, string userID, string userPassword, int poolSize = 5)
        {
            switch(dbType)
            {
                case SCDbType.MySQL:
                    SetConnectionConfig(key, dbType, ip, 3306, dbname, userID, userPassword, poolSize);
                    break;
                case SCDbType.SqlServer:
                    SetConnectionConfig(key, dbType, ip, 1433, dbname, userID, userPassword, poolSize);
                    break;
                case SCDbType.Oracle:
                    SetConnectionConfig(key, dbType, ip, 1521, dbname, userID, userPassword, poolSize);
                    break;
                default:
                    throw new SCException("无效的数据库类型");
            }
        }

        public void SetConnectionConfig(SCDbType dbType, string ip, string dbname, string userID, string userPassword, int poolSize = 5)
        {
            SetConnectionConfig("default", dbType, ip, dbname, userID, userPassword, poolSize);
        }

        public bool TestConnction(string key)
        {
            AbstractConnPool connector = (AbstractConnPool)ConnectorHash[key];
            // Borrows and returns one connection to run the pool's probe query; false covers both
            // a failed open and a failed probe.
            return connector.isUserful();
        }

        public bool TestConnction()
        {
            return TestConnction("default");
        }

        public DataSet ExecuteQuery(string key, string sqlStr)
        {
            return ((AbstractConnPool)ConnectorHash[key]).ExecuteQuery(sqlStr);
        }

        public DataSet ExecuteQuery(string sqlStr)
        {
            return ((AbstractConnPool)ConnectorHash["default"]).ExecuteQuery(sqlStr);
        }

        public DataSet ExecuteQuery(string key, string sqlStr, List<SCDbParamter> paramters)
        {
            return ((AbstractConnPool)ConnectorHash[key]).ExecuteQuery(sqlStr, paramters);
        }

        public DataSet ExecuteQuery(string sqlStr, List<SCDbParamter> paramters)
        {
            return ((AbstractConnPool)ConnectorHash["default"]).ExecuteQuery(sqlStr, paramters);
        }

        public int ExecuteNonQuery(string key, string sqlStr)
        {
            return ((AbstractConnPool)ConnectorHash[key]).ExecuteNonQuery(sqlStr);
        }

        public int ExecuteNonQuery(string sqlStr)
        {
            return ((AbstractConnPool)ConnectorHash["default"]).ExecuteNonQuery(sqlStr);
        }

        public int ExecuteNonQuery(string key, string sqlStr, List<SCDbParamter> paramters)
        {
            return ((AbstractConnPool)ConnectorHash[key]).ExecuteNonQuery(sqlStr, paramters);
        }

        public int ExecuteNonQuery(string sqlStr, List<SCDbParamter> paramters)
        {
            return ((AbstractConnPool)ConnectorHash["default"]).ExecuteNonQuery(sqlStr, paramters);
        }
    }
}
