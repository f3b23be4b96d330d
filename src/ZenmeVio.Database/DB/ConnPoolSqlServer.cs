/*
 * Pools SQL Server connections in a shared list and counts open ones in useCount, both guarded by
 * lock(pool). A caller borrows with getConnection, which probes a pooled connection with select 1
 * before handing it out, or opens a new one. The caller gives it back with closeConnection, which
 * keeps it open. isUserful() and each Execute method follow that borrow, run, give-back order,
 * with the give-back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace ZenmeVio.Database.DB
{
    public class ConnPoolSqlServer : AbstractConnPool
    {
        public ConnPoolSqlServer(string ip, int port, string dbname, string userID, string userPassword, int poolSize) : base(ip, port, dbname, userID, userPassword, poolSize)
        {
            // SqlClient takes the port after a comma in the server value, giving server=ip,port;
            // the other values are concatenated as given.
            ConnectionStr = "server=" + SERVER_IP + "," + SERVER_PORT + ";uid=" + USER_ID + ";pwd=" + USER_PWD + ";database=" + DATABASE + ";";
        }

        /// <summary>
        /// 创建连接
        /// </summary>
        /// <returns></returns>
        public SqlConnection getConnection()
        {
            // The lock covers the pooled list and useCount together, and because it is re-entrant
            // the recursive calls below proceed on the same thread.
            lock(pool)
            {
                SqlConnection conn = null;
                //从连接池读取连接
                if(pool.Count > 0)
                {
                    conn = (SqlConnection)pool[0];
                    pool.RemoveAt(0);
                    //检测连接是否可用
                    if(!isUserful(conn))
                    {
                        // A probe failure disposes the connection and lowers useCount before
                        // retrying, so the count covers only connections not yet disposed.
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
                        // Runs while useCount is at most POOL_SIZE: with POOL_SIZE 5 and useCount
                        // 5, the connection opened here brings the count to 6.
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
                    // conn can be null here only if the pool was empty and useCount was over
                    // POOL_SIZE, so this test fails and the else branch opens a connection
                    // regardless of the size.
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
        private SqlConnection CreateConnection()
        {
            // Opening first and counting after means a failed Open leaves useCount as it was.
            SqlConnection conn = new SqlConnection(ConnectionStr);
            conn.Open();
            useCount++;
            return conn;
        }

        /// <summary>
        /// 关闭连接
        /// </summary>
        /// <param name="con"></param>
        public void closeConnection(SqlConnection con)
        {
            // A connection passed back twice is added twice. Null is ignored, which lets finally
            // blocks call this after a failed borrow.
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
        private bool isUserful(SqlConnection conn)
        {
            // Treats a null connection as usable, and any exception from running select 1,
            // including ToString on a null result, as unusable.
            bool flag = true;
            if(conn != null)
            {
                String aSql = "select 1";
                SqlCommand aCommand = new SqlCommand(aSql, conn);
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
            SqlConnection conn = null;
            try
            {
                // Borrowing can open a new connection, so an open failure is caught and reported
                // as false.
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
                SqlCommand aCommand = new SqlCommand(aSql, conn);
                try
                {
                    aCommand.ExecuteScalar().ToString();
                }
                catch
                {
                    flag = false;
                }
                // The connection is given back whatever the probe result, so a dead connection is
                // removed only on a later getConnection.
                this.closeConnection(conn);
            }
            return flag;
        }

        public override DataSet ExecuteQuery(string sqlStr)
        {
            DataSet ds = new DataSet();
            SqlConnection sqlConnection = null;
            // All exceptions, the borrow's included, are replaced by SCException with the fixed
            // message; finally skips returning a still-null connection.
            try
            {
                sqlConnection = this.getConnection();
                SqlCommand sqlCommand = new SqlCommand(sqlStr, sqlConnection);
                SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(sqlCommand);
                sqlDataAdapter.Fill(ds);
            }
            catch(Exception)
            {
                throw new SCException("执行异常");
            }
            finally
            {
                this.closeConnection(sqlConnection);
            }
            return ds;
        }

        public override DataSet ExecuteQuery(string sqlStr, List<SCDbParamter> paramters)
        {
            DataSet ds = new DataSet();
            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = this.getConnection();
                SqlCommand cmd = new SqlCommand(sqlStr, sqlConnection);
                // Parameters are bound by name with AddWithValue, the SQL type being inferred from
                // each value. A null list throws inside the try and comes out as SCException.
                paramters.ForEach(p => {
                    cmd.Parameters.AddWithValue(p.ParameterName, p.ParameterValue);
                });
                var da = new SqlDataAdapter(cmd);
                da.Fill(ds);
            }
            catch(Exception)
            {
                throw new SCException("执行异常");
            }
            finally
            {
                this.closeConnection(sqlConnection);
            }
            return ds;
        }

        public override int ExecuteNonQuery(string sqlStr)
        {
            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = this.getConnection();
                SqlCommand sqlCommand = new SqlCommand(sqlStr, sqlConnection);
                // The affected-row count is returned after the finally block has put the
                // connection back.
                return sqlCommand.ExecuteNonQuery();
            }
            catch(Exception)
            {
                throw new SCException("执行异常");
            }
            finally
            {
                this.closeConnection(sqlConnection);
            }
        }

        public override int ExecuteNonQuery(string sqlStr, List<SCDbParamter> paramters)
        {
            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = this.getConnection();
                SqlCommand cmd = new SqlCommand(sqlStr, sqlConnection);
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
                this.closeConnection(sqlConnection);
            }
        }
    }
}
