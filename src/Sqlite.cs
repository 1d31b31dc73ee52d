/*
 * Wraps one SQLite connection and its optional transaction behind open/close, command and
 * transaction methods, and keeps a shared instance that the static helpers at the end run their
 * queries through. Each execute method first checks that the connection is open, attaches the
 * current transaction when one is active, and binds any extra arguments as positional parameters.
 * Failures are passed to PublicFunc.ShowExceptionErr. Transaction changes are copied into the
 * static Trans field so it follows the instance. BeginTrans needs an open connection, and Commit
 * or Rollback do nothing until it has been called.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SQLite;

using System.Diagnostics;
using System.Reflection;

namespace ZalneNex.Db    
{
    public class Sqlite                              // Sqlite is single connection,
    {                                                 // not thread-safe.

        /// <summary>
        /// The shared object read by every static helper below. The parameterless constructor, the
        /// Instance setter and SetInstance assign it. The constructor taking a connection leaves it
        /// unchanged.
        /// </summary>
        protected static  Sqlite                m_instance          = null;     // The Instance
    
        /// <summary>
        /// Holds the connection of whichever instance was constructed last, because each
        /// constructor overwrites it.
        /// </summary>
        public static   SQLiteConnection        Connection;
        /// <summary>
        /// Copy of m_instanceTrans from the instance that last began, ended or cleared a
        /// transaction.
        /// </summary>
        public static   SQLiteTransaction       Trans;

        /// <summary>
        /// Null whenever no transaction is active. IsInTrans and the execute methods test it to
        /// decide whether to attach it to a command.
        /// </summary>
        public SQLiteTransaction                m_instanceTrans     = null;

  
        /// <summary>
        /// Each instance starts with its own unopened connection. The second constructor replaces
        /// it with the one passed in.
        /// </summary>
        public SQLiteConnection                 m_instanceConnection = new SQLiteConnection();    
    
        /// <summary>
        /// Registers the new object as the shared instance, so the Instance getter can create one
        /// just by constructing it.
        /// </summary>
        public Sqlite() 
        {
            m_instance = this;
            Connection = m_instanceConnection;
        }

        /// <summary>
        /// Adopts a connection made elsewhere, in whatever state it is in, and publishes it through
        /// the static Connection field.
        /// </summary>
        public Sqlite(SQLiteConnection conn)
        {
            Connection              = conn;
            m_instanceConnection    = conn;
        }
        
        
        public static Sqlite Instance
        {
            get
            {
                // The result of new is not stored here, because the parameterless constructor has
                // already assigned m_instance.
                if(m_instance == null)
                    new Sqlite();

                return m_instance;
            }

            set
            {
                m_instance = value;
            }
        }


        /// <summary>
        /// When this is false, the execute methods return their fallback value (0 or null) without
        /// touching the database.
        /// </summary>
        public virtual bool IsOpened
        {
            get
            {
                return m_instanceConnection.State == ConnectionState.Open;
            }
        }
        
        public virtual bool IsInTrans
        {
            get
            {
                return m_instanceTrans != null;
            }
        }

        /// <summary>
        /// Closes any current connection first, so the same object can be reopened on another path.
        /// On failure it reports the error and returns false instead of throwing.
        /// </summary>
        public virtual bool OpenDb(string strPath)
        {
            CloseDb();

            string strConn = string.Format("Data Source={0};New=False;Compress=True;Synchronous=Off;UTF8Encoding=True;Version=3",   strPath);
            m_instanceConnection.ConnectionString = strConn;
            try
            {
                m_instanceConnection.Open();
            }
            catch (Exception ex)
            {
                PublicFunc.ShowExceptionErr(ex, MethodInfo.GetCurrentMethod(), strConn);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same as the single-argument overload, but the password is applied to the still-closed
        /// connection before Open is called.
        /// </summary>
        public virtual bool OpenDb(string strPath, string strPass)
        {
            CloseDb();

            string strConn = string.Format("Data Source={0};New=False;Compress=True;Synchronous=Off;UTF8Encoding=True;Version=3",   strPath);
            m_instanceConnection.ConnectionString = strConn;
            
            m_instanceConnection.SetPassword(strPass);
            try
            {
                m_instanceConnection.Open();
            }
            catch (Exception ex)
            {
                PublicFunc.ShowExceptionErr(ex, MethodInfo.GetCurrentMethod(), strConn);
                return false;
            }
            return true;
        }

        public virtual bool CloseDb()
        {
            // Closing is skipped when not open, and the call always reports true. Closing ends
            // any open transaction, so it is cleared too.
            if (m_instanceConnection.State == ConnectionState.Open)
                m_instanceConnection.Close();
            m_instanceTrans = null;
            Trans = m_instanceTrans;

            return true;
        }
        
        /// <summary>
        /// VACUUM rebuilds the database file to give back free pages. Because it goes through
        /// ExecuteNonQuery, it is skipped when the connection is closed. SQLite rejects VACUUM
        /// inside an open transaction, and in that case the call returns -1.
        /// </summary>
        public virtual void ShrinkDb()
        { 
            ExecuteNonQuery("vacuum;");
         }

        /// <summary>
        /// Returns the affected row count, -1 when the statement fails (reported, not thrown), and
        /// 0 when the connection is closed. So 0 does not by itself mean that no rows matched.
        /// </summary>
        public virtual int ExecuteNonQuery(string strSql, params object[] pars)
        {
            if(this.IsOpened)
            {
                try
                {
                    using SQLiteCommand cmdData = m_instanceConnection.CreateCommand();
    
                    if (IsInTrans)
                        cmdData.Transaction = m_instanceTrans;
                       
                    cmdData.CommandText =  strSql;

                    // If the first argument is already a SQLiteParameter, the whole array is added
                    // as parameters. Otherwise each value is wrapped in an unnamed parameter and
                    // bound to the ? placeholders in order. For example, ("update T set A=? where
                    // ID=?", "x", 5) binds "x" first and 5 second. An empty array adds nothing.
                    if (pars.Length >0 && pars[0] is SQLiteParameter)
                        cmdData.Parameters.AddRange(pars);
                    else
                    {
                        foreach( object par in pars)
                        {
                            SQLiteParameter param = new SQLiteParameter();
                            param.Value = par ;
                            cmdData.Parameters.Add(param);
                        }
                    }
                    return cmdData.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    PublicFunc.ShowExceptionErr(ex, MethodInfo.GetCurrentMethod(), strSql);
                }
                return -1;
            }

            return 0;
        }
        
        /// <summary>
        /// Binds and runs like ExecuteNonQuery, but after reporting a failure it throws again, so a
        /// caller can catch it and roll back. A closed connection still yields 0.
        /// </summary>
        public virtual int ExecuteNonQueryEx(string strSql, params object[] pars)
        {
            if (this.IsOpened)
            {
                try
                {
                    using SQLiteCommand cmdData = m_instanceConnection.CreateCommand();
    
                    if (IsInTrans)
                        cmdData.Transaction = m_instanceTrans;
                       
                    cmdData.CommandText =  strSql;

                    if(pars.Length>0 && pars[0] is SQLiteParameter)
                        cmdData.Parameters.AddRange(pars);
                    else
                    {
                        foreach( object par in pars)
                        {
                            SQLiteParameter param = new SQLiteParameter();
                            param.Value = par ;
                            cmdData.Parameters.Add(param);
                        }
                    }

                    return cmdData.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    PublicFunc.ShowExceptionErr(ex, MethodInfo.GetCurrentMethod(), strSql);
                    throw ex;
                }
            }

            return 0;
        }

        /// <summary>
        /// Runs the SQL text exactly as given, without parameters and without assigning the current
        /// transaction. It fills a new DataTable from the result and returns null when the
        /// connection is closed or the query fails.
        /// </summary>
        public virtual DataTable ExecuteForTable(string strSql)
        {
            if(this.IsOpened)
            {
                try
                {
                    using SQLiteDataAdapter adapter = new SQLiteDataAdapter(strSql, m_instanceConnection);
                    DataTable dt = new DataTable();
                    adapter.Fill(dt);
                    return dt;
                }
                catch (Exception ex)
                {
                    PublicFunc.ShowExceptionErr(ex, MethodInfo.GetCurrentMethod(), strSql);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first column of the first row through ExecuteScalar. The result is null when
        /// the connection is closed, when the query fails, or when no row comes back. Arguments are
        /// bound as in ExecuteNonQuery.
        /// </summary>
        public virtual Object ExecuteScale(string strSql, params object[] pars)
        {
            if(this.IsOpened)
            {
                try
                {
                    using SQLiteCommand cmdData = m_instanceConnection.CreateCommand();    

                    if (IsInTrans)
                        cmdData.Transaction = m_instanceTrans;
                        
                    cmdData.CommandText =  strSql;

                    if(pars.Length>0 && pars[0] is SQLiteParameter)
                        cmdData.Parameters.AddRange(pars);
                    else
                    {
                        foreach( object par in pars)
                        {
                            SQLiteParameter param = new SQLiteParameter();
                            param.Value = par ;
                            cmdData.Parameters.Add(param);
                        }
                    }

                    return cmdData.ExecuteScalar();
                }
                catch(Exception ex)
                {
                    PublicFunc.ShowExceptionErr(ex, MethodInfo.GetCurrentMethod(), strSql);
                }
            }

            return null;
        }



        /// <summary>
        /// Exceptions from BeginTransaction, such as on a closed connection, are not caught here.
        /// Calling this again replaces the stored reference.
        /// </summary>
        public virtual void BeginTrans()
        {
            m_instanceTrans = m_instanceConnection.BeginTransaction();
            Trans = m_instanceTrans;
        }

        /// <summary>
        /// Does nothing without an active transaction. Clearing both fields afterwards makes later
        /// commands run outside any transaction.
        /// </summary>
        public virtual void Commit()
        {
            if(m_instanceTrans == null)
                return;

            m_instanceTrans.Commit();
            m_instanceTrans = null;
            Trans = m_instanceTrans;
        }

        /// <summary>
        /// Mirrors Commit: no-op when idle, and it clears both transaction fields once the rollback
        /// is done.
        /// </summary>
        public virtual void Rollback()
        {
            if(m_instanceTrans == null)
                return;
                
            m_instanceTrans.Rollback();
            m_instanceTrans = null;
            Trans = m_instanceTrans;
        }



        /// <summary>
        /// Equivalent to the Instance setter.
        /// </summary>
        public static void SetInstance(Sqlite instance)
        {
            m_instance = instance;
        }



         #region static

        /// <summary>
        /// The static helpers read m_instance directly rather than through Instance, so a shared
        /// instance must already exist. An empty table gives NULL for max(ID), which is not a long,
        /// so the method returns 0, as it does when the connection is closed.
        /// </summary>
        public static long GetMaxID(string strTable)
        {
            if (m_instance.IsOpened)
            {
                string strSql = string.Format("select max(ID) from {0}", strTable);
                object objMax = m_instance.ExecuteScale(strSql);
                if (objMax is long)
                    return (long)objMax;
            }
            return 0;
        }



        public static bool IsExistToAdd(string strTable, string strField, string strValue)
        {
            return IsExistToAdd(strTable, strField, strValue, "");
        }

        /// <summary>
        /// Counts rows whose field equals the bound value, with strWhere ANDed on when it is not
        /// empty. For example, ("User","Name","bob","Dept=3") runs "select count(1) from User where
        /// Name=? and Dept=3" with "bob" bound, and returns true when the count is above 0.
        /// </summary>
        public static bool IsExistToAdd(string strTable, string strField, string strValue, string strWhere)
        {
            if (m_instance.IsOpened)
            {
                string strOutWhere = "";
                if (strWhere != "")
                    strOutWhere = string.Format("and {0}", strWhere);

                string strSql = string.Format("select count(1) from {0} where {1}=? {2}", strTable, strField, strOutWhere);
                object objCount = m_instance.ExecuteScale(strSql, strValue);
                if (objCount is long)
                    return (long)objCount > 0;
            }
            return false;
        }

        public static bool IsExistToEdit(string strTable, long nID, string strField, string strValue)
        {
            return IsExistToEdit(strTable, nID, strField, strValue, "");
        }

        /// <summary>
        /// The "ID &lt;&gt; nID" term leaves out the record being edited. With nID 7, a row 7 that
        /// keeps its own value is not counted as a duplicate, while another row holding the same
        /// value is.
        /// </summary>
        public static bool IsExistToEdit(string strTable, long nID, string strField, string strValue, string strWhere)
        {
            if (m_instance.IsOpened)
            {
                string strOutWhere = "";
                if (strWhere != "")
                    strOutWhere = string.Format("and {0}", strWhere);

                string strSql = string.Format("select count(1) from {0} where {1}=? and ID <>{2} {3}", strTable, strField, nID, strOutWhere);
                object objCount = m_instance.ExecuteScale(strSql, strValue);
                if (objCount is long)
                    return (long)objCount > 0;
            }
            return false;
        }


        /// <summary>
        /// Returns true only when at least one row was deleted. A closed connection, a failure (-1)
        /// or no matching ID all give false.
        /// </summary>
        public static bool DeleteRecordByID(string tableName, long nID)
        {
            if (m_instance.IsOpened)
            {
                string strSql = string.Format("delete from {0} where ID={1}", tableName, nID);
                return m_instance.ExecuteNonQuery(strSql) > 0;
            }
            return false;
        }

        /// <summary>
        ///     获取名称对应的ID
        /// </summary>
        /// <param name="strTable">该名称所在表名</param>
        /// <param name="strField">字段名</param>
        /// <param name="strText">相应值</param>
        /// <returns>ID</returns>
        public static long GetRecordID(string strTable, string strField, string strText)
        {
            // Returns the ID of the first matching row. It returns 0 when nothing matches, when
            // the result is not a long, or when the connection is closed.
            if (m_instance.IsOpened)
            {
                // Debug.Assert is compiled only into DEBUG builds. Release builds run the query
                // even with empty arguments.
                Debug.Assert(strTable   != string.Empty && 
                             strField   != string.Empty && 
                             strText    != string.Empty);

                string strSql = string.Format("select ID from {0} where {1}=?", strTable, strField);
                object objID = m_instance.ExecuteScale(strSql, strText);
                if (objID is long)
                    return (long)objID;
            }
            return 0;

        }     

      #endregion


    }
}
