/*
 * Static helpers that run SQL text, with or without SQLiteParameter arrays, against TelteBex.db in
 * the application's base directory. They return an affected-row boolean, a scalar, a reader, a
 * DataTable, or objects whose public properties are filled from same-named columns. Most methods
 * open a fresh connection through the Com getter, which stores it in a per-thread field, and close
 * that connection in finally. Overloads with isNewCon set to true use a separate new connection
 * instead, and reader-returning methods hand their connection to the reader. A separate
 * process-wide transaction runs as BeginTransaction, then any number of Tran* calls, then
 * CommitTransaction or RollbackTransaction; a SQLiteException in any Tran* call rolls it back at
 * once. Most failures are logged and turned into false or null rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Reflection;
using System.Threading;
using System.ComponentModel;

namespace TelteBex.DAL
{
    /// <summary>
    /// All members are static. Each thread has its own connection reference, while the transaction
    /// references are process-wide. Only
    /// the ExecuteCommand(string) and ExecuteCommand(string, ref string) overloads and
    /// ExecuteCommand(string, SQLiteParameter[]) take the lock.
    /// </summary>
    public class SqliteHelper
    {
        /// <summary>
        /// Most methods catch only SQLiteException. They write the method name, the SQL text and
        /// the message here, then return false or null, so the caller sees no exception and must
        /// rely on the return value.
        /// </summary>
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        //对象锁
        static readonly object objlock = new object();

        //定义连接对象，每个线程各自一个
        [ThreadStatic]
        static SQLiteConnection con;

        //连接字符串
        static string conString = "Data Source=" + System.AppDomain.CurrentDomain.BaseDirectory + "TelteBex.db;Version=3;" +
            "Pooling=True;Max Pool Size=50;Synchronous=off;FailIfMissing=True;Journal Mode=Off;";

        //属性，自动创建连接
        static SQLiteConnection Con
        {
            get
            {
                // Each access builds and opens a brand-new connection and stores it in this
                // thread's field. A later access on the same thread replaces the reference, so con
                // points at the connection this thread opened last.
                con = new SQLiteConnection(conString);
                // The connection string sets FailIfMissing=True, so Open fails when TelteBex.db is
                // absent from the base directory instead of creating an empty database there.
                con.Open();
                // Read Con or Com only once per operation. Finally blocks close only the
                // connection that con refers to, so a connection opened by an earlier read on the
                // same thread is no longer reachable through the field and is not closed by them.
                return con;
            }
        }

        //定义命令对象
        static SQLiteCommand Com
        {
            // Every command comes from a freshly opened connection. Only that connection is closed
            // and disposed later; the command object is not disposed by this class.
            get { return Con.CreateCommand(); }
        }

        //定义事务
        static SQLiteTransaction tran;
        /// <summary>
        /// conTran and tran are plain statics, not per-thread, so one transaction is shared by the
        /// whole process. A second BeginTransaction from any thread replaces both references
        /// without closing the earlier connection.
        /// </summary>
        static SQLiteConnection conTran;
        /// <summary>
        /// Used only by TranUpdate. It is separate from tran, so the Tran* methods,
        /// CommitTransaction and RollbackTransaction never see it.
        /// </summary>
        static SQLiteTransaction myTran;

        //执行命令时用的事务
        static SQLiteCommand ComTran
        {
            // Reads conTran with no null check. Before BeginTransaction, or after a Tran* failure
            // has cleared it, this throws NullReferenceException, which the SQLiteException catch
            // blocks in the Tran* methods do not handle.
            get { return conTran.CreateCommand(); }
        }

        #region 事务操作

        //事务开启
        public static void BeginTransaction()
        {
            // BeginTransaction must run before any Tran* method or CommitTransaction. The Tran*
            // methods read conTran and tran without checking them, and CommitTransaction fails
            // without a transaction.
            conTran = new SQLiteConnection(conString);
            // The connection is stored before it is opened and before the transaction starts. If
            // Open fails, conTran already points to the unopened connection and tran keeps
            // whatever value it had before.
            conTran.Open();
            //使用事务需要将创建的命令指定事物
            tran = conTran.BeginTransaction();
        }
        //事务提交
        public static void CommitTransaction()
        {
            try
            {
                // Whether Commit succeeds or throws, the finally block closes and disposes both
                // objects. After a commit attempt, the static fields still hold disposed objects
                // until BeginTransaction runs again. A transaction that a Tran* method has already
                // rolled back is cleared, so there is nothing to commit and the commit fails.
                if (tran == null)
                {
                    // This exception still passes through the finally block below. With tran null
                    // there, only a non-null conTran is closed and disposed.
                    throw new InvalidOperationException("事务未开启或已回滚，无法提交");
                }
                tran.Commit();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conTran != null && conTran.State != ConnectionState.Closed)
                {
                    conTran.Close();
                }

                if (tran != null)
                {
                    tran.Dispose();
                }

                if (conTran != null)
                {
                    conTran.Dispose();
                }
            }
        }
        //事务回滚
        public static void RollbackTransaction()
        {
            if (tran != null)
            {
                // Both checks are null checks only. After a Tran* method has already rolled back,
                // both fields are null and nothing is left to do here. Calling this after
                // CommitTransaction reaches Rollback on an already disposed transaction.
                tran.Rollback();
                tran.Dispose();
            }

            // This runs even when tran is null, so a transaction connection is still closed when
            // its transaction was never created or was already cleared.
            if (conTran != null)
            {
                conTran.Close();
                conTran.Dispose();
            }
        }

        #endregion

        #region 执行数据库操作

        /// <summary>
        /// 执行更新或者删除语句
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static bool ExecuteCommand(string sql)
        {
            // The lock covers the whole call, including closing the connection. The lock is
            // released in finally so an exception cannot leave it held.
            Monitor.Enter(objlock);
            try
            {
                // Reading Com opens a new connection and records it in this thread's con field.
                // The finally block then closes exactly that connection.
                SQLiteCommand com = Com;
                com.CommandText = sql;
                // True only when at least one row changed. An UPDATE or DELETE that matches
                // nothing returns 0, and 0 > 0 is false, the same result a failed statement gives.
                return com.ExecuteNonQuery() > 0;
            }
            catch (SQLiteException ex)
            {
                // Only SQLiteException is turned into false here. Any other exception leaves the
                // method, but only after finally has closed the connection and released objlock.
                log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "Update", sql, ex.Message));
                return false;
            }
            finally
            {
                // con is this thread's field set by the Com getter, so it is the connection opened
                // for this call.
                if (con != null)
                {
                    con.Close();
                    con.Dispose();
                }

                Monitor.Exit(objlock);
            }
        }

        /// <summary>
        /// 执行更新或者删除语句
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static bool ExecuteCommand(string sql, ref string result)
        {
            // Same locking, connection handling and row-count rule as ExecuteCommand(string). The
            // only difference is that the error text is also handed back through result.
            Monitor.Enter(objlock);
            try
            {
                SQLiteCommand com = Com;
                com.CommandText = sql;
                return com.ExecuteNonQuery() > 0;
            }
            catch (SQLiteException ex)
            {
                // result is written only on failure, so on success the caller's string keeps
                // whatever it held. ex.ToString carries the exception type, message and stack
                // trace, while the log gets only the message.
                result = ex.ToString();
                log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "Update", sql, ex.Message));
                return false;
            }
            finally
            {
                if (con != null)
                {
                    con.Close();
                    con.Dispose();
                }

                Monitor.Exit(objlock);
            }
        }

        /// <summary>
        /// 执行更新或者删除语句
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="pars">参数集合</param>
        /// <returns></returns>
        public static bool ExecuteCommand(string sql, SQLiteParameter[] pars)
        {
            bool flag = false;
            // This local con hides the per-thread field of the same name. This overload therefore
            // neither reads nor replaces the field, and its finally block always closes the
            // connection opened here.
            SQLiteConnection con = new SQLiteConnection(conString);
            // If Open throws, the lock has not been taken yet, so there is nothing to release and
            // the exception goes to the caller unlogged.
            con.Open();
            // The connection is opened before the lock is taken. The lock is released in finally,
            // so an exception other than SQLiteException cannot leave it held.
            Monitor.Enter(objlock);
            try
            {
                SQLiteCommand com = con.CreateCommand();
                com.CommandText = sql;
                com.Parameters.AddRange(pars);
                // flag stays false unless the statement changed at least one row; a
                // SQLiteException also leaves it false.
                flag = com.ExecuteNonQuery() > 0;
            }
            catch (SQLiteException ex)
            {
                log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "Update", sql, ex.Message));
                flag = false;
            }
            finally
            {
                con.Close();
                con.Dispose();
                Monitor.Exit(objlock);
            }

            return flag;
        }

        /// <summary>
        /// 执行更新或者删除语句
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="pars">参数集合</param>
        /// <param name="isNewCon">是否使用新建数据库连接操作</param>
        /// <param name="_con">数据库连接对象</param>
        /// <returns></returns>
        public static bool ExecuteCommand(string sql, SQLiteParameter[] pars, bool isNewCon, SQLiteConnection _con)
        {
            // No lock is taken in this overload.
            try
            {
                if (isNewCon)
                {
                    // The passed-in connection is only a slot for the new connection. Whatever the
                    // caller supplied is ignored when isNewCon is true. Only in this branch is _con
                    // closed and disposed in finally.
                    _con = new SQLiteConnection(conString);
                    _con.Open();
                    SQLiteCommand com = _con.CreateCommand();
                    com.CommandText = sql;
                    com.Parameters.AddRange(pars);
                    // The row-count rule is the same as in the other ExecuteCommand overloads:
                    // zero changed rows gives false.
                    return com.ExecuteNonQuery() > 0;
                }
                else
                {
                    // With isNewCon false, the statement runs on a connection from Com, and the
                    // first finally check closes it through the con field.
                    SQLiteCommand com = Com;
                    com.CommandText = sql;
                    com.Parameters.AddRange(pars);
                    return com.ExecuteNonQuery() > 0;
                }
            }
            catch (SQLiteException ex)
            {
                log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "Update", sql, ex.Message));
                return false;
            }
            finally
            {
                if (!isNewCon && con != null)
                {
                    con.Close();
                    con.Dispose();
                }
                // When isNewCon is false, a caller-supplied connection is left as it is.
                if (isNewCon && _con != null)
                {
                    _con.Close();
                    _con.Dispose();
                }
            }
        }

        /// <summary>
        /// 执行更新或者删除语句
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="isNewCon">是否使用新建数据库连接操作</param>
        /// <returns></returns>
        public static bool ExecuteCommand(string sql, bool isNewCon, SQLiteConnection _con)
        {
            // Works like the parameterised overload above, without parameters. No lock is taken,
            // the _con argument is replaced when isNewCon is true and not used otherwise, and true
            // means at least one row changed.
            try
            {
                if (isNewCon)
                {
                    _con = new SQLiteConnection(conString);
                    _con.Open();
                    SQLiteCommand com = _con.CreateCommand();
                    com.CommandText = sql;
                    return com.ExecuteNonQuery() > 0;
                }
                else
                {
                    SQLiteCommand com = Com;
                    com.CommandText = sql;
                    return com.ExecuteNonQuery() > 0;
                }
            }
            catch (SQLiteException ex)
            {
                log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "Update", sql, ex.Message));
                return false;
            }
            finally
            {
                // Exactly one of the two checks can apply, because isNewCon picks whether the
                // connection to close is the per-thread field or the local replacement in _con.
                if (!isNewCon && con != null)
                {
                    con.Close();
                    con.Dispose();
                }
                if (isNewCon && _con != null)
                {
                    _con.Close();
                    _con.Dispose();
                }
            }
        }

        /// <summary>
        /// 执行更新或者删除语句,在使用事务时使用,不能关闭连接
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static bool TranExecuteCommand(string sql)
        {
            // Runs on the shared transaction connection and leaves it open, so later Tran* calls
            // and CommitTransaction can continue on it.
            try
            {
                SQLiteCommand com = ComTran;
                com.CommandText = sql;
                // A statement that changes zero rows returns false but does not roll anything
                // back. Only a SQLiteException triggers TranRollBack, so the caller decides what a
                // false from a zero-row statement means for the transaction.
                return com.ExecuteNonQuery() > 0;
            }
            catch (SQLiteException ex)
            {
                // A failed statement rolls back, disposes and clears the whole shared transaction
                // before the error is logged. A later Tran* call in the same unit of work then
                // throws, CommitTransaction fails and RollbackTransaction has nothing left to do.
                TranRollBack();

                log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "TranExecuteCommand", sql, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// 执行更新或者删除语句,在使用事务时使用,不能关闭连接
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static bool TranExecuteCommand(string sql, ref string result)
        {
            try
            {
                // Same flow as TranExecuteCommand(string); result is filled only when the
                // statement throws a SQLiteException.
                SQLiteCommand com = ComTran;
                com.CommandText = sql;
                return com.ExecuteNonQuery() > 0;
            }
            catch (SQLiteException ex)
            {
                // result is set before the rollback, so if TranRollBack itself throws, the
                // caller's string already holds the original error text.
                result = ex.ToString();

                TranRollBack();

                log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "TranExecuteCommand", sql, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// 执行更新或者删除语句,在使用事务时使用,不能关闭连接。传入参数
        /// </summary>
        /// <param name="sql">sql语句</param>
        /// <param name="pars">参数集合</param>
        /// <returns></returns>
        public static bool TranExecuteCommand(string sql, SQLiteParameter[] pars)
        {
            try
            {
                // The parameters are added to a command built on the shared transaction
                // connection. Like the other Tran* methods, this overload never closes that
                // connection.
                SQLiteCommand com = ComTran;
                com.CommandText = sql;
                com.Parameters.AddRange(pars);
                return com.ExecuteNonQuery() > 0;
            }
            catch (SQLiteException ex)
            {
                // Any SQLiteException, including one caused by a parameter value, abandons every
                // statement already run in the current transaction, not only this one.
                TranRollBack();

                log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "TranExecuteCommand", sql, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// 执行插入语句
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static bool ExecuteInsert(string sql)
        {
            // Same body and result rule as ExecuteCommand(string), but without objlock, so calls
            // from different threads are not serialised against each other.
            try
            {
                SQLiteCommand com = Com;
                com.CommandText = sql;
                return com.ExecuteNonQuery() > 0;
            }
            catch (SQLiteException ex)
            {
                log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "Update", sql, ex.Message));
                return false;
            }
            finally
            {
                if (con != null)
                {
                    con.Close();
                    con.Dispose();
                }
            }
        }

        /// <summary>
        /// 执行插入语句
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static bool ExecuteInsert(string sql, ref string result)
        {
            // Returns true when the statement changed at least one row. result is written only on
            // SQLiteException and otherwise keeps its incoming value.
            try
            {
                SQLiteCommand com = Com;
                com.CommandText = sql + " ;select last_insert_rowid() newid;";
                return com.ExecuteNonQuery() > 0;
            }
            catch (SQLiteException ex)
            {
                result = ex.ToString();
                log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "Update", sql, ex.Message));
                return false;
            }
            finally
            {
                if (con != null)
                {
                    con.Close();
                    con.Dispose();
                }
            }
        }

        /// <summary>
        /// 执行插入语句
        /// </summary>
        /// <param name="sql">sql语句</param>
        /// <param name="pars">参数集合</param>
        /// <returns>返回新插入数据的Id</returns>
        public static object ExecuteInsert(string sql, SQLiteParameter[] pars)
        {
            try
            {
                SQLiteCommand com = Com;
                // ExecuteScalar yields the first column of the first row any statement produces,
                // which here is newid from the appended SELECT. For example, an insert stored at
                // rowid 42 gives back 42.
                com.CommandText = sql + " ;select last_insert_rowid() newid;";
                com.Parameters.AddRange(pars);
                return com.ExecuteScalar();
            }
            catch (SQLiteException ex)
            {
                log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "Update", sql, ex.Message));
                // On SQLiteException the boxed bool false is returned instead of an id, so callers
                // have to check the result's type before treating it as a rowid.
                return false;
            }
            finally
            {
                if (con != null)
                {
                    con.Close();
                    con.Dispose();
                }
            }
        }

        /// <summary>
        /// 执行插入语句
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="pars">参数集合</param>
        /// <param name="isNewCon">是否使用新建数据库连接操作</param>
        /// <param name="_con">数据库连接对象</param>
        /// <returns></returns>
        public static bool ExecuteInsert(string sql, SQLiteParameter[] pars, bool isNewCon, SQLiteConnection _con)
        {
            try
            {
                // With isNewCon true, a connection made here replaces the _con argument and is
                // closed in finally. With isNewCon false, the per-thread connection from Com is
                // used and closed.
                if (isNewCon)
                {
                    _con = new SQLiteConnection(conString);
                    _con.Open();
                    SQLiteCommand com = _con.CreateCommand();
                    com.CommandText = sql + " ;select last_insert_rowid() newid;";
                    com.Parameters.AddRange(pars);
                    // ExecuteNonQuery returns an affected-row count, so this overload reports only
                    // whether rows changed, not the new id.
                    return com.ExecuteNonQuery() > 0;
                }
                else
                {
                    SQLiteCommand com = Com;
                    com.CommandText = sql + " ;select last_insert_rowid() newid;";
                    com.Parameters.AddRange(pars);
                    return com.ExecuteNonQuery() > 0;
                }
            }
            catch (SQLiteException ex)
            {
                log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "Update", sql, ex.Message));
                return false;
            }
            finally
            {
                if (!isNewCon && con != null)
                {
                    con.Close();
                    con.Dispose();
                }
                if (isNewCon && _con != null)
                {
                    _con.Close();
                    _con.Dispose();
                }
            }
        }

        /// <summary>
        /// 执行插入语句
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="isNewCon">是否使用新建数据库连接操作</param>
        /// <returns></returns>
        public static bool ExecuteInsert(string sql, bool isNewCon, SQLiteConnection _con)
        {
            try
            {
                // Same branching and cleanup as the parameterised ExecuteInsert above, without
                // parameters; true means at least one row changed.
                if (isNewCon)
                {
                    _con = new SQLiteConnection(conString);
                    _con.Open();
                    SQLiteCommand com = _con.CreateCommand();
                    com.CommandText = sql + " ;select last_insert_rowid() newid;";
                    return com.ExecuteNonQuery() > 0;
                }
                else
                {
                    SQLiteCommand com = Com;
                    com.CommandText = sql;
                    return com.ExecuteNonQuery() > 0;
                }
            }
            catch (SQLiteException ex)
            {
                log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "Update", sql, ex.Message));
                return false;
            }
            finally
            {
                if (!isNewCon && con != null)
                {
                    con.Close();
                    con.Dispose();
                }
                if (isNewCon && _con != null)
                {
                    _con.Close();
                    _con.Dispose();
                }
            }
        }

        /// <summary>
        /// 获取第一行第一列的数据
        /// </summary>
        /// <returns></returns>
        public static object GetDataValue(string sql)
        {
            // Returns null when the query yields no rows, DBNull.Value when the first column is
            // NULL, and null again on SQLiteException. A null result alone therefore does not tell
            // an empty result from an error.
            try
            {
                SQLiteCommand com = Com;
                com.CommandText = sql;
                return com.ExecuteScalar();
            }
            catch (SQLiteException ex)
            {
                log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "GetDataValue", sql, ex.Message));
                return null;
            }
            finally
            {
                if (con != null)
                {
                    con.Close();
                    con.Dispose();
                }
            }
        }

        /// <summary>
        /// 获取第一行第一列的数据
        /// </summary>
        /// <returns></returns>
        public static object GetDataValue(string sql, SQLiteParameter[] pars)
        {
            try
            {
                // Parameters are bound before ExecuteScalar. The null, DBNull and error cases are
                // the same as in GetDataValue(string).
                SQLiteCommand com = Com;
                com.CommandText = sql;
                com.Parameters.AddRange(pars);
                return com.ExecuteScalar();
            }
            catch (SQLiteException ex)
            {
                log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "GetDataValue", sql, ex.Message));
                return null;
            }
            finally
            {
                if (con != null)
                {
                    con.Close();
                    con.Dispose();
                }
            }
        }

        /// <summary>
        /// 获取第一行第一列的数据
        /// </summary>
        /// <returns></returns>
        public static object GetDataValue(string sql, SQLiteParameter[] pars, bool isNewCon, SQLiteConnection _con)
        {
            if (isNewCon)
            {
                // The new connection is opened before the try block, so a failure to open escapes
                // as an exception instead of being logged and turned into null.
                _con = new SQLiteConnection(conString);
                _con.Open();
                try
                {
                    SQLiteCommand com = _con.CreateCommand();
                    com.CommandText = sql;
                    com.Parameters.AddRange(pars);
                    return com.ExecuteScalar();
                }
                catch (SQLiteException ex)
                {
                    log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "GetDataValue", sql, ex.Message));
                    return null;
                }
                finally
                {
                    if (_con != null)
                    {
                        _con.Close();
                        _con.Dispose();
                    }
                }
            }
            else
            {
                try
                {
                    // With isNewCon false, Com is read inside the try block, so an open failure
                    // here is logged and returns null, unlike the branch above.
                    SQLiteCommand com = Com;
                    com.CommandText = sql;
                    com.Parameters.AddRange(pars);
                    return com.ExecuteScalar();
                }
                catch (SQLiteException ex)
                {
                    log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "GetDataValue", sql, ex.Message));
                    return null;
                }
                finally
                {
                    if (con != null)
                    {
                        con.Close();
                        con.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// 获取第一行第一列的数据
        /// </summary>
        /// <returns></returns>
        public static object GetDataValue(string sql, bool isNewCon, SQLiteConnection _con)
        {
            if (isNewCon)
            {
                // Same as the parameterised overload: the open happens outside the try block, and
                // the connection is closed in finally whatever the outcome.
                _con = new SQLiteConnection(conString);
                _con.Open();
                try
                {
                    SQLiteCommand com = _con.CreateCommand();
                    com.CommandText = sql;
                    return com.ExecuteScalar();
                }
                catch (SQLiteException ex)
                {
                    log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "GetDataValue", sql, ex.Message));
                    return null;
                }
                finally
                {
                    if (_con != null)
                    {
                        _con.Close();
                        _con.Dispose();
                    }
                }
            }
            else
            {
                try
                {
                    // Com is read inside the try block here, so a SQLiteException during the open
                    // is caught and turned into null.
                    SQLiteCommand com = Com;
                    com.CommandText = sql;
                    return com.ExecuteScalar();
                }
                catch (SQLiteException ex)
                {
                    log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "GetDataValue", sql, ex.Message));
                    return null;
                }
                finally
                {
                    if (con != null)
                    {
                        con.Close();
                        con.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// 执行语句返回第一行第一列，在使用事务时使用,不能关闭连接
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static object TranGetDataValue(string sql)
        {
            try
            {
                // Runs on the shared transaction connection and leaves it open. Null comes back
                // both for a query with no rows and after a failure.
                SQLiteCommand com = ComTran;
                com.CommandText = sql;
                return com.ExecuteScalar();
            }
            catch (SQLiteException ex)
            {
                // A failing query rolls back every statement already run in the current
                // transaction, not only this read.
                TranRollBack();
                
                log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "TranGetDataValue", sql, ex.Message));
                return null;
            }
        }

        /// <summary>
        /// 获取第一行第一列的数据,在使用事务时使用,不能关闭连接
        /// </summary>
        /// <returns></returns>
        public static object TranGetDataValue(string sql, SQLiteParameter[] pars)
        {
            try
            {
                // Parameters are bound to a command on the shared transaction connection; a
                // SQLiteException clears the whole transaction as in the overload above.
                SQLiteCommand com = ComTran;
                com.CommandText = sql;
                com.Parameters.AddRange(pars);
                return com.ExecuteScalar();
            }
            catch (SQLiteException ex)
            {
                TranRollBack();

                log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "TranGetDataValue", sql, ex.Message));
                return null;
            }
        }

        /// <summary>
        /// 数据集
        /// </summary>
        /// <returns></returns>
        public static SQLiteDataReader GetDataReader(string sql)
        {
            // sdr lets finally tell the two outcomes apart. When a reader is returned, the reader
            // owns the connection and the caller must close it; when no reader is returned,
            // finally closes the connection here.
            SQLiteDataReader sdr = null;
            try
            {
                SQLiteCommand com = Com;
                com.CommandText = sql;
                // The returned reader owns its connection and closes it when the caller closes
                // the reader. The finally block closes the connection only when no reader is
                // returned.
                return sdr = com.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (SQLiteException ex)
            {
                log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "GetDataReader", sql, ex.Message));
                return null;
            }
            finally
            {
                if (sdr == null && con != null)
                {
                    con.Close();
                    con.Dispose();
                }
            }
        }

        /// <summary>
        /// 数据集
        /// </summary>
        /// <returns></returns>
        public static SQLiteDataReader GetDataReader(string sql, SQLiteParameter[] pars)
        {
            SQLiteDataReader sdr = null;
            try
            {
                // Same ownership rule as GetDataReader(string). A successful call leaves the
                // connection open until the caller closes the reader.
                SQLiteCommand com = Com;
                com.CommandText = sql;
                com.Parameters.AddRange(pars);
                return sdr = com.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (SQLiteException ex)
            {
                log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "GetDataReader", sql, ex.Message));
                return null;
            }
            finally
            {
                if (sdr == null && con != null)
                {
                    con.Close();
                    con.Dispose();
                }
            }
        }

        /// <summary>
        /// 数据集
        /// </summary>
        /// <returns></returns>
        public static SQLiteDataReader GetDataReader(string sql, SQLiteParameter[] pars, bool isNewCon, SQLiteConnection _con)
        {
            SQLiteDataReader sdr = null;
            if (isNewCon)
            {
                // Opened outside the try block, so an open failure propagates to the caller. A
                // SQLiteException from the query itself is logged and gives null.
                _con = new SQLiteConnection(conString);
                _con.Open();
                try
                {
                    SQLiteCommand com = _con.CreateCommand();
                    com.CommandText = sql;
                    com.Parameters.AddRange(pars);
                    // The connection created here is closed when the caller closes the reader, or
                    // in finally when no reader is returned.
                    return sdr = com.ExecuteReader(CommandBehavior.CloseConnection);
                }
                catch (SQLiteException ex)
                {
                    log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "GetDataReader", sql, ex.Message));
                    return null;
                }
                finally
                {
                    if (sdr == null && _con != null)
                    {
                        _con.Close();
                        _con.Dispose();
                    }
                }
            }
            else
            {
                try
                {
                    // This branch uses the per-thread connection from Com. CloseConnection hands
                    // it to the reader on success, and finally closes it only when no reader was
                    // created.
                    SQLiteCommand com = Com;
                    com.CommandText = sql;
                    com.Parameters.AddRange(pars);
                    return sdr = com.ExecuteReader(CommandBehavior.CloseConnection);
                }
                catch (SQLiteException ex)
                {
                    log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "GetDataReader", sql, ex.Message));
                    return null;
                }
                finally
                {
                    if (sdr == null && con != null)
                    {
                        con.Close();
                        con.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// 数据集
        /// </summary>
        /// <returns></returns>
        public static SQLiteDataReader GetDataReader(string sql, bool isNewCon, SQLiteConnection _con)
        {
            SQLiteDataReader sdr = null;
            if (isNewCon)
            {
                // Same as the parameterised overload: the open happens outside the try block, and
                // the connection passes to the returned reader or is closed on failure.
                _con = new SQLiteConnection(conString);
                _con.Open();
                try
                {
                    SQLiteCommand com = _con.CreateCommand();
                    com.CommandText = sql;
                    return sdr = com.ExecuteReader(CommandBehavior.CloseConnection);
                }
                catch (SQLiteException ex)
                {
                    log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "GetDataReader", sql, ex.Message));
                    return null;
                }
                finally
                {
                    if (sdr == null && _con != null)
                    {
                        _con.Close();
                        _con.Dispose();
                    }
                }
            }
            else
            {
                try
                {
                    // Com is read inside the try block, so an open failure in this branch is
                    // logged and returns null.
                    SQLiteCommand com = Com;
                    com.CommandText = sql;
                    return sdr = com.ExecuteReader(CommandBehavior.CloseConnection);
                }
                catch (SQLiteException ex)
                {
                    log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "GetDataReader", sql, ex.Message));
                    return null;
                }
                finally
                {
                    if (sdr == null && con != null)
                    {
                        con.Close();
                        con.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// 数据集
        /// </summary>
        /// <returns></returns>
        public static DataTable GetDataTable(string sql)
        {
            try
            {
                SQLiteCommand com = Com;
                com.CommandText = sql;
                // Fill runs on a connection that is already open, so it leaves the connection
                // open; finally closes it after the table is filled or the error is logged.
                DataTable dt = new DataTable();
                SQLiteDataAdapter sda = new SQLiteDataAdapter(com);
                // AddWithKey also loads key information, so the table gets its PrimaryKey and
                // column constraints such as AllowDBNull from the schema. The other GetDataTable
                // overloads leave those unset.
                sda.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                sda.Fill(dt);
                sda.Dispose();
                return dt;
            }
            catch (SQLiteException ex)
            {
                log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "GetDataTable", sql, ex.Message));
                return null;
            }
            finally
            {
                if (con != null)
                {
                    con.Close();
                    con.Dispose();
                }
            }
        }

        /// <summary>
        /// 数据集
        /// </summary>
        /// <returns></returns>
        public static DataTable GetDataTable(string sql, SQLiteParameter[] pars)
        {
            try
            {
                SQLiteCommand com = Com;
                com.CommandText = sql;
                com.Parameters.AddRange(pars);
                SQLiteDataAdapter sda = new SQLiteDataAdapter(com);
                DataTable dt = new DataTable();
                // An empty result gives an empty DataTable with the query's columns, not null.
                sda.Fill(dt);
                sda.Dispose();
                return dt;
            }
            catch (SQLiteException ex)
            {
                // Unlike the other GetDataTable overloads, this one lets SQLiteException reach the
                // caller instead of returning null. Finally still closes the per-thread connection
                // before the exception leaves.
                throw ex;
            }
            finally
            {
                if (con != null)
                {
                    con.Close();
                    con.Dispose();
                }
            }
        }

        /// <summary>
        /// 数据集
        /// </summary>
        /// <returns></returns>
        public static DataTable GetDataTable(string sql, bool isNewCon, SQLiteConnection _con)
        {
            if (isNewCon)
            {
                // Opened outside the try block, so an open failure propagates. Errors from Fill
                // are logged and give null.
                _con = new SQLiteConnection(conString);
                _con.Open();
                try
                {
                    SQLiteCommand com = _con.CreateCommand();
                    com.CommandText = sql;
                    SQLiteDataAdapter sda = new SQLiteDataAdapter(com);
                    DataTable dt = new DataTable();
                    sda.Fill(dt);
                    sda.Dispose();
                    return dt;
                }
                catch (SQLiteException ex)
                {
                    log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "GetDataTable", sql, ex.Message));
                    return null;
                }
                finally
                {
                    if (_con != null)
                    {
                        _con.Close();
                        _con.Dispose();
                    }
                }
            }
            else
            {
                try
                {
                    // Per-thread connection from Com. Because it is read inside the try block, an
                    // open failure here is logged and returns null.
                    SQLiteCommand com = Com;
                    com.CommandText = sql;
                    SQLiteDataAdapter sda = new SQLiteDataAdapter(com);
                    DataTable dt = new DataTable();
                    sda.Fill(dt);
                    sda.Dispose();
                    return dt;
                }
                catch (SQLiteException ex)
                {
                    log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "GetDataTable", sql, ex.Message));
                    return null;
                }
                finally
                {
                    if (con != null)
                    {
                        con.Close();
                        con.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// 数据集
        /// </summary>
        /// <returns></returns>
        public static DataTable GetDataTable(string sql, SQLiteParameter[] pars, bool isNewCon, SQLiteConnection _con)
        {
            if (isNewCon)
            {
                try
                {
                    // Unlike the overload without parameters, here the open happens inside the try
                    // block, so a SQLiteException while opening is logged and returns null.
                    _con = new SQLiteConnection(conString);
                    _con.Open();
                    SQLiteCommand com = _con.CreateCommand();
                    com.CommandText = sql;
                    com.Parameters.AddRange(pars);
                    SQLiteDataAdapter sda = new SQLiteDataAdapter(com);
                    DataTable dt = new DataTable();
                    sda.Fill(dt);
                    sda.Dispose();
                    return dt;
                }
                catch (SQLiteException ex)
                {
                    log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "GetDataTable", sql, ex.Message));
                    return null;
                }
                finally
                {
                    if (_con != null)
                    {
                        _con.Close();
                        _con.Dispose();
                    }
                }
            }
            else
            {
                try
                {
                    SQLiteCommand com = Com;
                    com.CommandText = sql;
                    // Parameters are bound before the adapter wraps the command. Fill uses them
                    // when it runs the query.
                    com.Parameters.AddRange(pars);
                    SQLiteDataAdapter sda = new SQLiteDataAdapter(com);
                    DataTable dt = new DataTable();
                    sda.Fill(dt);
                    sda.Dispose();
                    return dt;
                }
                catch (SQLiteException ex)
                {
                    log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "GetDataTable", sql, ex.Message));
                    return null;
                }
                finally
                {
                    if (con != null)
                    {
                        con.Close();
                        con.Dispose();
                    }
                }
            }
        }

        #endregion

        #region 获取指定类型的数据实体 集合到的方法

        /// <summary>
        /// 获取泛型实体集合数据
        /// </summary>
        /// <typeparam name="T">泛型实体类型</typeparam>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static List<T> GetDataList<T>(string sql)
        {
            // result stays empty, not null, when the query returns no rows. Null is returned only
            // on SQLiteException.
            List<T> result = new List<T>();

            try
            {
                //创建命令
                SQLiteCommand com = Com;
                //指定命令文本
                com.CommandText = sql;
                // The reader is opened without CloseConnection. The using block disposes the
                // reader first, then finally closes con.
                using (SQLiteDataReader sdr = com.ExecuteReader())
                {
                    // Column names are lowered once so the presence test for each property below
                    // is case-insensitive.
                    List<string> columns = new List<string>(sdr.FieldCount);
                    for (int i = 0; i < sdr.FieldCount; i++)
                    {
                        columns.Add(sdr.GetName(i).ToLower());
                    }

                    // One new T is made per row through its parameterless constructor. Properties
                    // with no matching column, or whose value is DBNull or an empty string, keep
                    // whatever value the constructor gave them.
                    while (sdr.Read())
                    {
                        //创建实体对象
                        T t = Activator.CreateInstance<T>();
                        //循环实体字段，然后赋值
                        foreach (PropertyInfo property in t.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty))
                        {
                            // IsNullOrDBNull also skips empty strings, so a column holding ''
                            // leaves a string property at its default rather than setting it to
                            // ''.
                            if (columns.Contains(property.Name.ToLower()) && !IsNullOrDBNull(sdr[property.Name]))
                            {
                                // HackType converts the raw column value to the property type. Its
                                // exceptions are not SQLiteException, so they escape the method
                                // after finally has closed con. Every public instance property
                                // with a matching column needs a setter for SetValue.
                                property.SetValue(t, HackType(sdr[property.Name], property.PropertyType), null);
                            }
                        }
                        //添加到集合中
                        result.Add(t);
                    }
                }
                //返回集合
                return result;

            }
            catch (SQLiteException ex)
            {
                log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "GetDataList<T>", sql, ex.Message));
                return null;
            }
            finally
            {
                if (con != null)
                {
                    con.Close();
                    con.Dispose();
                }
            }
        }

        /// <summary>
        /// 获取泛型实体集合数据
        /// </summary>
        /// <typeparam name="T">泛型实体类型</typeparam>
        /// <param name="sql">SQl语句</param>
        /// <param name="pars">参数集合</param>
        /// <returns></returns>
        public static List<T> GetDataList<T>(string sql, SQLiteParameter[] pars)
        {
            List<T> result = new List<T>();
            try
            {
                //创建命令
                SQLiteCommand com = Com;
                //指定命令文本
                com.CommandText = sql;
                //给参数赋值
                com.Parameters.AddRange(pars);
                // Same mapping as GetDataList<T>(string), with parameters bound first. An empty
                // result gives an empty list.
                using (SQLiteDataReader sdr = com.ExecuteReader())
                {
                    List<string> columns = new List<string>(sdr.FieldCount);
                    for (int i = 0; i < sdr.FieldCount; i++)
                    {
                        columns.Add(sdr.GetName(i).ToLower());
                    }

                    while (sdr.Read())
                    {
                        //创建实体对象
                        T t = Activator.CreateInstance<T>();
                        //循环实体字段，然后赋值
                        foreach (PropertyInfo property in t.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty))
                        {
                            if (columns.Contains(property.Name.ToLower()) && !IsNullOrDBNull(sdr[property.Name]))
                            {
                                property.SetValue(t, HackType(sdr[property.Name], property.PropertyType), null);
                            }
                        }
                        //添加到集合中
                        result.Add(t);
                    }
                }
                //返回集合
                return result;
            }
            catch (SQLiteException ex)
            {
                log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "GetDataList<T>", sql, ex.Message));
                return null;
            }
            finally
            {
                if (con != null)
                {
                    con.Close();
                    con.Dispose();
                }
            }
        }

        /// <summary>
        /// 获取泛型实体集合数据
        /// </summary>
        /// <typeparam name="T">泛型实体类型</typeparam>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static List<T> GetDataList<T>(string sql, bool isNewCon)
        {
            List<T> result = new List<T>();
            if (isNewCon)
            {
                // When isNewCon is true, a local connection is used, so this path never touches
                // the con field.
                SQLiteConnection c = new SQLiteConnection(conString);
                // Opened before the try block, so a failure to open escapes instead of returning
                // null. The local connection is still closed in finally once the try block is
                // entered.
                c.Open();
                try
                {
                    //创建命令
                    SQLiteCommand com = c.CreateCommand();
                    //指定命令文本
                    com.CommandText = sql;
                    using (SQLiteDataReader sdr = com.ExecuteReader())
                    {
                        List<string> columns = new List<string>(sdr.FieldCount);
                        for (int i = 0; i < sdr.FieldCount; i++)
                        {
                            columns.Add(sdr.GetName(i).ToLower());
                        }

                        // Row mapping is identical to the other GetDataList overloads:
                        // case-insensitive column presence, and DBNull or empty values skipped.
                        while (sdr.Read())
                        {
                            //创建实体对象
                            T t = Activator.CreateInstance<T>();
                            //循环实体字段，然后赋值
                            foreach (PropertyInfo property in t.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty))
                            {
                                if (columns.Contains(property.Name.ToLower()) && !IsNullOrDBNull(sdr[property.Name]))
                                {
                                    property.SetValue(t, HackType(sdr[property.Name], property.PropertyType), null);
                                }
                            }
                            //添加到集合中
                            result.Add(t);
                        }
                    }
                    //返回集合
                    return result;
                }
                catch (SQLiteException ex)
                {
                    log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "GetDataList<T>", sql, ex.Message));
                    return null;
                }
                finally
                {
                    if (c != null)
                    {
                        c.Close();
                        c.Dispose();
                    }
                }
            }
            else
            {
                try
                {
                    //创建命令
                    SQLiteCommand com = Com;
                    //指定命令文本
                    com.CommandText = sql;
                    // With isNewCon false, the per-thread connection from Com is used and finally
                    // closes it through the con field.
                    using (SQLiteDataReader sdr = com.ExecuteReader())
                    {
                        List<string> columns = new List<string>(sdr.FieldCount);
                        for (int i = 0; i < sdr.FieldCount; i++)
                        {
                            columns.Add(sdr.GetName(i).ToLower());
                        }

                        while (sdr.Read())
                        {
                            //创建实体对象
                            T t = Activator.CreateInstance<T>();
                            //循环实体字段，然后赋值
                            foreach (PropertyInfo property in t.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty))
                            {
                                if (columns.Contains(property.Name.ToLower()) && !IsNullOrDBNull(sdr[property.Name]))
                                {
                                    property.SetValue(t, HackType(sdr[property.Name], property.PropertyType), null);
                                }
                            }
                            //添加到集合中
                            result.Add(t);
                        }
                        sdr.Close();
                        sdr.Dispose();
                    }
                    //返回集合
                    return result;

                }
                catch (SQLiteException ex)
                {
                    log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "GetDataList<T>", sql, ex.Message));
                    return null;
                }
                finally
                {
                    if (con != null)
                    {
                        con.Close();
                        con.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// 获取泛型实体集合数据
        /// </summary>
        /// <typeparam name="T">泛型实体类型</typeparam>
        /// <param name="sql">SQl语句</param>
        /// <param name="pars">参数集合</param>
        /// <returns></returns>
        public static List<T> GetDataList<T>(string sql, SQLiteParameter[] pars, bool isNewCon)
        {
            List<T> result = new List<T>();
            if (isNewCon)
            {
                SQLiteConnection c = new SQLiteConnection(conString);
                // Same as the overload without parameters: a local connection opened outside the
                // try block, and parameters bound before the reader runs.
                c.Open();
                try
                {
                    //创建命令
                    SQLiteCommand com = c.CreateCommand();
                    //指定命令文本
                    com.CommandText = sql;
                    //给参数赋值
                    com.Parameters.AddRange(pars);
                    using (SQLiteDataReader sdr = com.ExecuteReader())
                    {
                        List<string> columns = new List<string>(sdr.FieldCount);
                        for (int i = 0; i < sdr.FieldCount; i++)
                        {
                            columns.Add(sdr.GetName(i).ToLower());
                        }

                        while (sdr.Read())
                        {
                            //创建实体对象
                            T t = Activator.CreateInstance<T>();
                            //循环实体字段，然后赋值
                            foreach (PropertyInfo property in t.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty))
                            {
                                if (columns.Contains(property.Name.ToLower()) && !IsNullOrDBNull(sdr[property.Name]))
                                {
                                    property.SetValue(t, HackType(sdr[property.Name], property.PropertyType), null);
                                }
                            }
                            //添加到集合中
                            result.Add(t);
                        }
                        sdr.Close();
                        sdr.Dispose();
                    }
                    //返回集合
                    return result;
                }
                catch (SQLiteException ex)
                {
                    log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "GetDataList<T>", sql, ex.Message));
                    return null;
                }
                finally
                {
                    if (c != null)
                    {
                        c.Close();
                        c.Dispose();
                    }
                }
            }
            else
            {
                try
                {
                    //创建命令
                    SQLiteCommand com = Com;
                    //指定命令文本
                    com.CommandText = sql;
                    //给参数赋值
                    com.Parameters.AddRange(pars);
                    // Per-thread connection branch; the mapping rules and the
                    // null-on-SQLiteException result match the other GetDataList overloads.
                    using (SQLiteDataReader sdr = com.ExecuteReader())
                    {
                        List<string> columns = new List<string>(sdr.FieldCount);
                        for (int i = 0; i < sdr.FieldCount; i++)
                        {
                            columns.Add(sdr.GetName(i).ToLower());
                        }

                        while (sdr.Read())
                        {
                            //创建实体对象
                            T t = Activator.CreateInstance<T>();
                            //循环实体字段，然后赋值
                            foreach (PropertyInfo property in t.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty))
                            {
                                if (columns.Contains(property.Name.ToLower()) && !IsNullOrDBNull(sdr[property.Name]))
                                {
                                    property.SetValue(t, HackType(sdr[property.Name], property.PropertyType), null);
                                }
                            }
                            //添加到集合中
                            result.Add(t);
                        }
                        sdr.Close();
                        sdr.Dispose();
                    }
                    //返回集合
                    return result;
                }
                catch (SQLiteException ex)
                {
                    log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "GetDataList<T>", sql, ex.Message));
                    return null;
                }
                finally
                {
                    if (con != null)
                    {
                        con.Close();
                        con.Dispose();
                    }
                }
            }
        }

        #endregion

        #region 获取指定类型的实体数据的方法

        /// <summary>
        /// 获取一个实体
        /// </summary>
        /// <typeparam name="T">泛型实体类型</typeparam>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static T GetDataInfo<T>(string sql)
        {
            //创建命令
            SQLiteCommand com = Com;
            //指定命令文本
            com.CommandText = sql;
            //创建DataReader,用完关闭Com打开的连接
            using (SQLiteConnection c = con)
            using(SQLiteDataReader sdr = com.ExecuteReader())
            {
                //判断能不能读取到数据
                if (sdr.Read())
                {
                    //定义集合保存字段名
                    List<string> columns = new List<string>(sdr.FieldCount);
                    // Reached only when Read found a row, so only the first row is mapped and any
                    // further rows are ignored; an empty result gives default(T), which is null
                    // for a class. This method has no catch block, so SQLite and conversion errors
                    // go to the caller. The using on con disposes this thread's connection on
                    // every path, including exceptions.
                    for (int i = 0; i < sdr.FieldCount; i++)
                    {
                        columns.Add(sdr.GetName(i).ToLower());
                    }
                    //创建实体对象
                    T t = Activator.CreateInstance<T>();
                    //循环实体字段，然后赋值
                    foreach (PropertyInfo pro in t.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty))
                    {
                        // Properties are matched and skipped by the same rules as in GetDataList:
                        // case-insensitive column presence, with DBNull and empty-string values
                        // left unset.
                        if (columns.Contains(pro.Name.ToLower()) && !IsNullOrDBNull(sdr[pro.Name]))
                        {
                            pro.SetValue(t, HackType(sdr[pro.Name], pro.PropertyType), null);
                        }
                    }
                    //返回对象
                    return t;
                }
            }
            //关闭DataReader,DataReader销毁时会自动关闭
            //返回默认对象
            return default(T);
        }

        /// <summary>
        /// 获取一个实体
        /// </summary>
        /// <typeparam name="T">泛型实体类型</typeparam>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static T GetDataInfo<T>(string sql, SQLiteParameter[] pars)
        {
            //创建命令
            SQLiteCommand com = Com;
            //指定命令文本
            com.CommandText = sql;
            //赋值参数
            com.Parameters.AddRange(pars);
            //创建DataReader,用完关闭Com打开的连接
            using (SQLiteConnection c = con)
            using(SQLiteDataReader sdr = com.ExecuteReader())
            {
                //判断能不能读取到数据
                if (sdr.Read())
                {
                    //定义集合保存字段名
                    List<string> columns = new List<string>(sdr.FieldCount);
                    // Same first-row mapping as the overload above, with parameters bound before
                    // the reader runs. Errors propagate and the connection is still disposed by
                    // the using.
                    for (int i = 0; i < sdr.FieldCount; i++)
                    {
                        columns.Add(sdr.GetName(i).ToLower());
                    }
                    //创建实体对象
                    T t = Activator.CreateInstance<T>();
                    //循环实体字段，然后赋值
                    foreach (PropertyInfo pro in t.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty))
                    {
                        if (columns.Contains(pro.Name.ToLower()) && !IsNullOrDBNull(sdr[pro.Name]))
                        {
                            pro.SetValue(t, HackType(sdr[pro.Name], pro.PropertyType), null);
                        }
                    }
                    //返回对象
                    return t;
                }
            }
            //关闭DataReader,DataReader销毁时会自动关闭
            //返回默认对象
            return default(T);
        }

        #endregion

        /// <summary>
        /// 执行更新或插入操作(SQLite没有存储过程,按sql语句执行)
        /// </summary>
        /// <param name="sql">sql语句</param>
        /// <param name="pars">参数集合</param>
        /// <returns>返回成功或失败</returns>
        public static bool UpdateProc(string sql, SQLiteParameter[] pars)
        {
            // Unlike ExecuteCommand, zero affected rows still counts as success. An UPDATE
            // matching nothing returns 0, and 0 >= 0 is true, so only a SQLiteException gives
            // false.
            try
            {
                //创建命令
                SQLiteCommand com = Com;
                //指定命令类型
                com.CommandType = CommandType.Text;
                //指定命令文本
                com.CommandText = sql;
                com.Parameters.AddRange(pars);
                //执行命令
                if (com.ExecuteNonQuery() >= 0) { return true; }
                else { return false; }
            }
            catch (SQLiteException ex)
            {
                // Failures are logged under the name UpdateProc, and the per-thread connection is
                // closed in finally as in the other methods.
                log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "UpdateProc", sql, ex.Message));
                return false;
            }
            finally
            {
                if (con != null)
                {
                    con.Close();
                    con.Dispose();
                }
            }
        }

        /// <summary>
        /// 添加、修改和删除使用事务操作
        /// </summary>
        /// <param name="sqlStr">SQl语句集合</param>
        /// <param name="parsArr">参数集合</param>
        /// <returns></returns>
        private static bool TranUpdate(List<string> sqlStr, List<SQLiteParameter[]> parsArr)//事务处理方法
        {
            // flag ends up holding the result of the last command run, so the return value
            // reflects only that last command. With an empty sqlStr or parsArr no command runs,
            // the empty transaction is committed and false is returned.
            bool flag = false;
            // Reading Con here opens one connection and myTran is begun on it. Each command inside
            // the loop is made on that same connection, which the finally block closes.
            myTran = Con.BeginTransaction();
            try
            {
                foreach (string sql in sqlStr)
                {
                    foreach (SQLiteParameter[] pars in parsArr)
                    {
                        // Uses the con field set by the Con read above, so it must stay on the
                        // same thread with no other Con or Com read in between.
                        SQLiteCommand com = con.CreateCommand();//取得命令对象 
                        com.CommandText = sql;
                        com.Parameters.AddRange(pars);
                        flag = com.ExecuteNonQuery() > 0;
                        if (flag == false)
                        {
                            myTran.Rollback(); //事务回滚
                        }
                    }
                }
                myTran.Commit(); //提交事务
            }
            catch (SQLiteException)
            {
                myTran.Rollback(); //事务回滚
            }
            finally
            {
                // The connection is closed here whether the loop ends in a commit or a rollback.
                if (con != null)
                {
                    con.Close();
                    con.Dispose();
                }
            }
            return flag;
        }

        /// <summary>
        /// 执行查询(SQLite没有存储过程,按sql语句执行)
        /// </summary>
        /// <param name="spName">sql语句</param>
        /// <param name="sqlParams">sql语句中的参数</param>
        /// <returns>返回结果集</returns>
        public static DataTable ExecSP(string spName, params object[] sqlParams)
        {
            // Com is read before the try block, so the connection opens first, and exceptions from
            // opening or adding parameters are not caught by this method.
            SQLiteCommand cgCommand = Com;
            SQLiteDataAdapter sAdapter = new SQLiteDataAdapter();//sql数据集合
            DataSet ds = new DataSet();
            cgCommand.CommandText = spName;
            cgCommand.CommandType = CommandType.Text;
            // A null or empty sqlParams adds no parameters. Otherwise each element is passed to
            // Parameters.Add exactly as given.
            if (sqlParams != null && sqlParams.Length > 0)
            {
                for (int i = 0; i < sqlParams.Length; i++)
                {
                    cgCommand.Parameters.Add(sqlParams[i]);
                }
            }
            try
            {
                sAdapter.SelectCommand = cgCommand;
                // The rows go into a DataSet table named table1, and that table is returned. On
                // SQLiteException the error is logged under spName and null is returned.
                sAdapter.Fill(ds, "table1");
                sAdapter.Dispose();
                if (con != null) { con.Close(); con.Dispose(); }
                return ds.Tables["table1"];
            }
            catch (SQLiteException ex)
            {
                if (con != null) { con.Close(); }

                log.Error(string.Format("错误方法:{0},sql语句:{1},错误信息：{2}", "ExecSP", spName, ex.Message));
                return null;
            }
        }

        /// <summary>
        /// 判断某个表是否存在
        /// </summary>
        /// <returns></returns>
        public static bool ExistTable(string tableName)
        {
            // GetDataValue returns null on a SQLiteException, and Convert.ToInt32(null) is 0, so a
            // query error reads as a missing table. A COUNT(*) of 1 gives true. Only entries of
            // type 'table' are counted, so a view or an index with that name does not match.
            int result = Convert.ToInt32(GetDataValue(" SELECT COUNT(*) FROM sqlite_master where type = 'table' and name = @name",
                new SQLiteParameter[] { new SQLiteParameter("@name", tableName) }));

            return result > 0 ? true : false;

        }

        #region 辅助类

        //辅助类
        private static object HackType(object value, Type conversionType)
        {
            try
            {
                // Nullable<T> targets are unwrapped to T before conversion, because
                // Convert.ChangeType cannot target Nullable<T> directly. For example, a long 5
                // read for an int? property is converted to the int 5 and then assigned.
                if (conversionType.IsGenericType && conversionType.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
                {
                    if (value == null)
                    {
                        return null;
                    }
                    else
                    {
                        System.ComponentModel.NullableConverter nullableConverter = new System.ComponentModel.NullableConverter(conversionType);
                        conversionType = nullableConverter.UnderlyingType;
                    }

                }
                // For non-nullable targets the value goes straight to Convert.ChangeType. A value
                // out of range, such as 300 for a byte property, throws OverflowException, and a
                // string that does not parse as the target type throws FormatException.
                return Convert.ChangeType(value, conversionType);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// True for DBNull and for any value whose ToString is empty, such as the string ''. A
        /// numeric 0 gives "0", so it counts as a real value and is assigned.
        /// </summary>
        private static bool IsNullOrDBNull(object obj)
        {
            return ((obj is System.DBNull) || string.IsNullOrEmpty(obj.ToString())) ? true : false;
        }

        //事务回滚
        private static void TranRollBack()
        {
            //事务回滚
            try
            {
                // If Rollback throws, it is rethrown out of the catch block of the calling Tran*
                // method. The finally block still closes and disposes the connection and
                // transaction first, and clears both fields.
                tran.Rollback();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // A connection that is already closed is only disposed, not closed again.
                if (conTran != null && conTran.State != ConnectionState.Closed)
                {
                    conTran.Close();
                }

                if (tran != null)
                {
                    tran.Dispose();
                }

                if (conTran != null)
                {
                    conTran.Dispose();
                }

                tran = null;
                conTran = null;
            }
        }

        #endregion
    }
}
