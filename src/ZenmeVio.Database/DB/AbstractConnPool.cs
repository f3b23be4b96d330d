/*
 * Holds the settings and query contract shared by the per-database connection pools. The
 * constructor stores the server address, credentials, database name and pool size. Each subclass
 * builds ConnectionStr from these fields and implements the checks and query methods over the pool
 * list and useCount.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace ZenmeVio.Database.DB
{
    public abstract class AbstractConnPool
    {
        //当前连接池归类
        protected object objlock = typeof(AbstractConnPool);
        //连接池大小
        protected int POOL_SIZE;
        //数据库中连接数量
        protected int useCount = 0;
        //存放数据库连接
        protected ArrayList pool = new ArrayList();
        //连接数据库的字符串
        protected String ConnectionStr = "";
        //服务器IP
        protected string SERVER_IP;
        //服务器端口
        protected int SERVER_PORT;
        //数据库用户
        protected string USER_ID;
        //数据库用户密码
        protected string USER_PWD;
        //数据库名
        protected string DATABASE;
        /// <summary>
        /// 构造方法初始化
        /// </summary>
        public AbstractConnPool(string ip, int port, string dbName, string userID, string userPassword, int poolSize)
        {
            // The base constructor runs before the subclass constructor body, so these fields are
            // already set when a subclass builds its connection string.
            SERVER_IP=ip;
            SERVER_PORT = port;
            DATABASE = dbName;
            USER_ID = userID;
            USER_PWD = userPassword;
            POOL_SIZE = poolSize;
        }

        public abstract bool isUserful();
        public abstract DataSet ExecuteQuery(string sqlStr);
        public abstract DataSet ExecuteQuery(string sqlStr, List<SCDbParamter> paramters);

        public abstract int ExecuteNonQuery(string sqlStr);
        public abstract int ExecuteNonQuery(string sqlStr, List<SCDbParamter> paramters);
    }
}
