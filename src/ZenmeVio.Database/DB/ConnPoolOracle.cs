/*
 * Pools Oracle connections from System.Data.OracleClient in a shared list, tracking how many are
 * open in useCount, with every change made under lock(pool). getConnection hands out a pooled
 * connection that passes a select 1 from dual probe, or opens a new one. closeConnection returns a
 * connection still open. The public isUserful() and the query methods borrow through getConnection
 * and hand the connection back when they finish, also after an error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OracleClient;

namespace ZenmeVio.Database.DB
{
    public class ConnPoolOracle : AbstractConnPool
    {
        public ConnPoolOracle(string ip, int port, string dbname, string userID, string userPassword, int poolSize) : base(ip, port, dbname, userID, userPassword, poolSize)
        {
            // DATABASE is used as the SERVICE_NAME of an inline connect descriptor built from the
            // server address and port.
            ConnectionStr = "User ID=" + USER_ID + ";Password=" + USER_PWD + ";Data Source=(DESCRIPTION = (ADDRESS_LIST= (ADDRESS = (PROTOCOL = TCP)(HOST = " + SERVER_IP + ")(PORT = " + SERVER_PORT + "))) (CONNECT_DATA = (SERVICE_NAME = " + DATABASE + ")))";
        }

        /// <summary>
        /// 创建连接
        /// </summary>
        /// <returns></returns>
        public OracleConnection getConnection()
        {
            // Recursive getConnection calls re-enter this lock on the same thread without
            // blocking.
            lock(pool)
            {
                OracleConnection conn = null;
                //从连接池读取连接
                if(pool.Count > 0)
                {
                    conn = (OracleConnection)pool[0];
                    pool.RemoveAt(0);
                    //检测连接是否可用
                    if(!isUserful(conn))
                    {
                        // Each broken connection found is disposed and uncounted before retrying,
                        // so a run of stale pooled connections is drained one per recursion level.
                        conn.Dispose();
                        useCount--;
                        conn = this.getConnection();
                    }
                }
                else
                {
                    //当数据库连接不够用时，创建新连接
                    if(useCount <= POOL_SIZE)
                    {
                        // Because the test is <=, up to POOL_SIZE + 1 connections are opened
                        // through this branch; with POOL_SIZE 5, the sixth is opened when useCount
                        // is 5.
                        try
                        {
                            conn = CreateConnection();
                        }
                        catch(Exception)
                        {
                            throw;
                        }
                    }
                }
                //当连接池里面没有可用的连接时，多次调用该方法
                if(conn == null)
                {
                    // conn is null here only after an empty pool with useCount above POOL_SIZE, so
                    // CreateConnection below still runs and the count goes past the size, for
                    // example from 6 to 7 with POOL_SIZE 5.
                    if(useCount <= POOL_SIZE)
                    {
                        return getConnection();
                    }
                    else
                    {
                        conn = CreateConnection();
                    }
                }
                return conn;
            }
        }

        /// <summary>
        /// 创建数据连接
        /// </summary>
        /// <returns></returns>
        private OracleConnection CreateConnection()
        {
            // If Open throws, useCount is not incremented and the exception passes out of
            // getConnection.
            OracleConnection conn = new OracleConnection(ConnectionStr);
            conn.Open();
            useCount++;
            return conn;
        }

        /// <summary>
        /// 关闭连接
        /// </summary>
        /// <param name="con"></param>
        public void closeConnection(OracleConnection con)
        {
            lock(pool)
            {
                //被关闭的连接，再次放入池中，以备其他线程使用
                if(con != null)
                {
                    // The returned connection stays open, and appending it to the end makes it the
                    // last candidate for reuse.
                    pool.Add(con);
                }
            }
        }

        /// <summary>
        /// 测试连接是否可用
        /// </summary>
        /// <param name="conn"></param>
        /// <returns>true:可用  false:不可用</returns>
        private bool isUserful(OracleConnection conn)
        {
            bool flag = true;
            if(conn != null)
            {
                // Oracle needs a FROM clause, so the probe selects from dual. An exception, or a
                // null scalar failing ToString, returns false, and a null connection returns true.
                String aSql = "select 1 from dual";
                OracleCommand aCommand = new OracleCommand(aSql, conn);
                try
                {
                    aCommand.ExecuteScalar().ToString();
                }
                catch
                {
                    flag = false;
                }
            }
            return flag;
        }

        /// <summary>
        /// 测试数据库连接是否有效
        /// </summary>
        /// <returns></returns>
        public override bool isUserful()
        {
            OracleConnection conn = null;
            try
            {
                conn = getConnection();
            }
            catch
            {
                // A failed borrow, such as a refused login on a new connection, is reported as
                // false rather than thrown.
                return false;
            }
            bool flag = true;
            if(conn != null)
            {
                String aSql = "select 1 from dual";
                OracleCommand aCommand = new OracleCommand(aSql, conn);
                try
                {
                    aCommand.ExecuteScalar().ToString();
                }
                catch
                {
                    flag = false;
                }
                // The probed connection goes back even after a failed probe; getConnection will
                // dispose it the next time it is taken.
                this.closeConnection(conn);
            }
            return flag;
        }

        public override DataSet ExecuteQuery(string sqlStr)
        {
            DataSet ds = new DataSet();
            OracleConnection conn = null;
            // Every exception, from borrowing as well as from filling, becomes SCException with
            // only the fixed message. The finally block returns the connection and ignores it when
            // it is still null.
            try
            {
                conn = this.getConnection();
                OracleCommand cmd = new OracleCommand(sqlStr, conn);
                OracleDataAdapter da = new OracleDataAdapter(cmd);
                da.Fill(ds);
            }
            catch(Exception)
            {
                throw new SCException("执行异常");
            }
            finally
            {
                this.closeConnection(conn);
            }
            return ds;
        }

        public override DataSet ExecuteQuery(string sqlStr, List<SCDbParamter> paramters)
        {
            DataSet ds = new DataSet();
            OracleConnection conn = null;
            try
            {
                conn = this.getConnection();
                OracleCommand cmd = new OracleCommand(sqlStr, conn);
                // Each SCDbParamter is added by name with AddWithValue, so its name has to match
                // the placeholder in sqlStr. A null list fails inside the try and is wrapped too.
                paramters.ForEach(p => {
                    cmd.Parameters.AddWithValue(p.ParameterName, p.ParameterValue);
                });
                var da = new OracleDataAdapter(cmd);
                da.Fill(ds);
            }
            catch(Exception)
            {
                throw new SCException("执行异常");
            }
            finally
            {
                this.closeConnection(conn);
            }
            return ds;
        }

        public override int ExecuteNonQuery(string sqlStr)
        {
            OracleConnection conn = null;
            try
            {
                conn = this.getConnection();
                OracleCommand cmd = new OracleCommand(sqlStr, conn);
                // Returns the provider's affected-row count; the finally block runs after it is
                // computed and returns the connection.
                return cmd.ExecuteNonQuery();
            }
            catch(Exception)
            {
                throw new SCException("执行异常");
            }
            finally
            {
                this.closeConnection(conn);
            }
        }

        public override int ExecuteNonQuery(string sqlStr, List<SCDbParamter> paramters)
        {
            OracleConnection conn = null;
            try
            {
                conn = this.getConnection();
                OracleCommand cmd = new OracleCommand(sqlStr, conn);
                paramters.ForEach(p => {
                    cmd.Parameters.AddWithValue(p.ParameterName, p.ParameterValue);
                });
                return cmd.ExecuteNonQuery();
            }
            catch(Exception)
            {
                throw new SCException("执行异常");
            }
            finally
            {
                this.closeConnection(conn);
            }
        }
    }
}
