/*
 * Pools open MySQL connections in a shared list and counts them in useCount, all under lock(pool).
 * getConnection reuses a pooled connection once a select 1 probe succeeds, or else opens a new
 * one, and closeConnection puts it back still open. Each query method borrows a connection, runs
 * the SQL with optional named parameters, and gives it back in a finally block. isUserful() probes
 * the server through the same borrow and return path.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;

namespace ZenmeVio.Database.DB
{
    /// <summary>
    /// MySQL连接池实现
    /// </summary>
    public class ConnPoolMySql : AbstractConnPool
    {
        public ConnPoolMySql(string ip, int port, string dbname, string userID, string userPassword, int poolSize) : base(ip, port, dbname, userID, userPassword, poolSize)
        {
            // Values are concatenated as given into key=value pairs, with the port as its own key
            // and the character set fixed to utf8.
            this.ConnectionStr = "server=" + SERVER_IP + ";port=" + SERVER_PORT + ";uid=" + USER_ID + ";pwd=" + USER_PWD + ";database=" + DATABASE + ";Charset=utf8";
        }

        /// <summary>
        /// 创建连接
        /// </summary>
        /// <returns></returns>
        public MySqlConnection getConnection()
        {
            // Monitor locks are re-entrant for the owning thread, so the recursive calls below do
            // not block on this lock.
            lock(pool)
            {
                MySqlConnection conn = null;
                //从连接池读取连接
                if(pool.Count > 0)
                {
                    conn = (MySqlConnection)pool[0];
                    pool.RemoveAt(0);
                    //检测连接是否可用
                    if(!isUserful(conn))
                    {
                        // A failed probe disposes the connection and uncounts it, then the call
                        // retries with the next pooled connection or a new one.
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
                        // The test is <=, so with POOL_SIZE 5 and useCount 5 a sixth connection is
                        // still opened here.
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
                    // conn is null here only when the pool was empty and useCount already exceeded
                    // POOL_SIZE, so the else branch runs: with POOL_SIZE 5 and useCount 6 it opens
                    // another connection and useCount becomes 7.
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
        private MySqlConnection CreateConnection()
        {
            // useCount grows only after Open succeeds, so an unreachable server or a bad login
            // throws without changing the count.
            MySqlConnection conn = new MySqlConnection(this.ConnectionStr);
            conn.Open();
            useCount++;
            return conn;
        }

        /// <summary>
        /// 关闭连接
        /// </summary>
        /// <param name="con"></param>
        public void closeConnection(MySqlConnection con)
        {
            // No probe happens on return; getConnection tests the connection when it is next
            // taken.
            lock(pool)
            {
                //被关闭的连接，再次放入池中，以备其他线程使用
                if(con != null)
                {
                    pool.Add(con);
                }
            }
        }

        /// <summary>
        /// 测试连接是否可用
        /// </summary>
        /// <param name="conn"></param>
        /// <returns>true:可用  false:不可用</returns>
        private bool isUserful(MySqlConnection conn)
        {
            // A null connection counts as usable; any exception from the query, including ToString
            // on a null scalar, marks it unusable.
            bool flag = true;
            if(conn != null)
            {
                String aSql = "select 1";
                MySqlCommand aCommand = new MySqlCommand(aSql, conn);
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
            MySqlConnection conn = null;
            try
            {
                // Borrowing may open a connection, so a failed open makes the check return false
                // instead of throwing.
                conn = getConnection();
            }
            catch
            {
                return false;
            }
            bool flag = true;
            if(conn != null)
            {
                String aSql = "select 1";
                MySqlCommand aCommand = new MySqlCommand(aSql, conn);
                try
                {
                    aCommand.ExecuteScalar().ToString();
                }
                catch
                {
                    flag = false;
                }
                // The connection goes back to the pool even when the probe failed, so the next
                // getConnection will discard it.
                this.closeConnection(conn);
            }
            return flag;
        }

        public override System.Data.DataSet ExecuteQuery(string sqlStr)
        {
            System.Data.DataSet ds = new System.Data.DataSet();
            MySqlConnection mySqlConnection = null;
            // Any failure, including one from getConnection, is rethrown as SCException carrying
            // only the fixed message. The finally block skips the return when the connection is
            // still null.
            try
            {
                mySqlConnection = this.getConnection();
                MySqlCommand mySqlCommand = new MySqlCommand(sqlStr, mySqlConnection);
                MySqlDataAdapter mySqlDataAdapter = new MySqlDataAdapter(mySqlCommand);
                mySqlDataAdapter.Fill(ds);
            }
            catch(Exception)
            {
                throw new SCException("执行异常");
            }
            finally
            {
                this.closeConnection(mySqlConnection);
            }
            return ds;
        }

        public override System.Data.DataSet ExecuteQuery(string sqlStr, List<SCDbParamter> paramters)
        {
            System.Data.DataSet ds = new System.Data.DataSet();
            MySqlConnection mySqlConnection = null;
            try
            {
                mySqlConnection = this.getConnection();
                MySqlCommand cmd = new MySqlCommand(sqlStr, mySqlConnection);
                // AddWithValue binds each parameter by name and lets the provider infer its type
                // from the value. A null list throws inside the try and surfaces as SCException.
                paramters.ForEach(p => {
                    cmd.Parameters.AddWithValue(p.ParameterName, p.ParameterValue);
                });
                var da = new MySqlDataAdapter(cmd);
                da.Fill(ds);
            }
            catch(Exception)
            {
                throw new SCException("执行异常");
            }
            finally
            {
                this.closeConnection(mySqlConnection);
            }
            return ds;
        }

        public override int ExecuteNonQuery(string sqlStr)
        {
            MySqlConnection mySqlConnection = null;
            try
            {
                mySqlConnection = this.getConnection();
                MySqlCommand mySqlCommand = new MySqlCommand(sqlStr, mySqlConnection);
                // The affected-row count is computed before the finally block hands the connection
                // back to the pool.
                return mySqlCommand.ExecuteNonQuery();
            }
            catch(Exception)
            {
                throw new SCException("执行异常");
            }
            finally
            {
                this.closeConnection(mySqlConnection);
            }
        }

        public override int ExecuteNonQuery(string sqlStr, List<SCDbParamter> paramters)
        {
            MySqlConnection mySqlConnection = null;
            try
            {
                mySqlConnection = this.getConnection();
                MySqlCommand cmd = new MySqlCommand(sqlStr, mySqlConnection);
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
                this.closeConnection(mySqlConnection);
            }
        }

    }
}
