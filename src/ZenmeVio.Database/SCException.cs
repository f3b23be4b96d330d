/*
 * Exception for failed database operations; the second constructor also keeps the underlying
 * cause.
 */
using System;

namespace ZenmeVio.Database
{
    /// <summary>
    /// 数据库操作异常
    /// </summary>
    public class SCException : Exception
    {
        public SCException(string message) : base(message)
        {
        }

        public SCException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
