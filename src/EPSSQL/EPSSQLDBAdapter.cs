/*
 * Wraps one database connection and a data adapter for SQL Server, Access through OLE DB, or
 * SQLite, chosen by the eDBTipo value. The constructor wires the adapter's select, insert, update
 * and delete commands to the shared connection as text commands. Callers fill in text and
 * parameters through the command properties and then call the parameterless executeSQL. The other
 * executeSQL runs a one-off command on the same connection and returns every outcome, failures
 * included, inside a DataSet instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;

using System.Data.SQLite;
using System.Data.SqlClient;
using System.Data.OleDb;



namespace ZALVATIA.Data.EPSSQL
{
    class EPSSQLDBAdapter
    {
        private IDbDataAdapter _da;
        private IDbConnection _conn;

        #region Costruttori
        /// <summary>
        /// An eDBTipo value not listed in the switch leaves _da and _conn null, so the wiring below
        /// is skipped and later calls throw NullReferenceException. Only the SQL Server select
        /// command gets a 60-second timeout; the others keep their provider default.
        /// </summary>
        public EPSSQLDBAdapter(eDBTipo ConnTipo, string ConnString)
        {
            try
            {
                switch (ConnTipo)
                {
                    case eDBTipo.SQL_SERVER:
                    case eDBTipo.SQL_SERVER2012:
                        _da = new System.Data.SqlClient.SqlDataAdapter();
                        _conn = new SqlConnection(ConnString);
                        _da.SelectCommand = new SqlCommand();
                        _da.SelectCommand.CommandTimeout = 60;
                        _da.InsertCommand = new SqlCommand();
                        _da.UpdateCommand = new SqlCommand();
                        _da.DeleteCommand = new SqlCommand();
                        break;

                    case eDBTipo.MS_ACCESS:
                        _da = new System.Data.OleDb.OleDbDataAdapter();
                        _conn = new OleDbConnection(ConnString);
                        _da.SelectCommand = new OleDbCommand();
                        _da.InsertCommand = new OleDbCommand();
                        _da.UpdateCommand = new OleDbCommand();
                        _da.DeleteCommand = new OleDbCommand();
                        break;

                    case eDBTipo.SQLITE:
                        _da = new SQLiteDataAdapter();
                        _conn = new SQLiteConnection(ConnString);
                        _da.SelectCommand = new SQLiteCommand();
                        _da.InsertCommand = new SQLiteCommand();
                        _da.UpdateCommand = new SQLiteCommand();
                        _da.DeleteCommand = new SQLiteCommand();
                        break;
                }

                if (_da != null)
                {
                    _da.SelectCommand.Connection = _conn;
                    _da.SelectCommand.CommandType = System.Data.CommandType.Text;

                    _da.InsertCommand.Connection = _conn;
                    _da.InsertCommand.CommandType = System.Data.CommandType.Text;

                    _da.UpdateCommand.Connection = _conn;
                    _da.UpdateCommand.CommandType = System.Data.CommandType.Text;

                    _da.DeleteCommand.Connection = _conn;
                    _da.DeleteCommand.CommandType = System.Data.CommandType.Text;
                }

            }
            catch
            {
                // A malformed connection string fails here with its own cause.
                throw;
            }
        }
        #endregion Costruttori

        #region Test Connessione
        /// <summary>
        /// The connection is left closed either way. The exception itself is dropped, so the cause
        /// of a failure is not passed back.
        /// </summary>
        public bool testConnessione()
        {
            try
            {
                // A connection that cannot be opened throws here and this returns false.
                _conn.Open();
                _conn.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }
        #endregion Test Connessione

        public IDbCommand SelectCommand
        {
            get
            {
                return _da.SelectCommand;
            }
        }

        public IDbCommand UpdateCommand
        {
            get
            {
                return _da.UpdateCommand;
            }
        }

        public IDbCommand InsertCommand
        {
            get
            {
                return _da.InsertCommand;
            }
        }

        public IDbCommand DeleteCommand
        {
            get
            {
                return _da.DeleteCommand;
            }
        }

        /// <summary>
        /// Runs whatever text the caller put on SelectCommand. Fill opens and closes the shared
        /// connection itself when it is closed, and adds one table per result set.
        /// </summary>
        public DataSet executeSQL()
        {
            DataSet ds = new DataSet();
            _da.Fill(ds);

            return ds;
        }

        /// <summary>
        /// SQL is used as given and Params may be null. The connection is opened only when it was
        /// closed and is closed again at the end, so a connection the caller left open stays open.
        /// </summary>
        public DataSet executeSQL(string SQL,
                                  CommandType TipoComando,
                                  IList<IDataParameter> Params,
                                  eDBTipoRisultato TipoRisultato)
        {
            DataSet ds = new DataSet();
            DataRow dr;
            // Created from the connection rather than taken from the adapter, so the adapter's
            // four commands keep their own text and parameters.
            IDbCommand cmd = _conn.CreateCommand();

            cmd.CommandText = SQL;
            cmd.CommandType = TipoComando;

            if (Params != null)
            {
                foreach (IDataParameter param in Params)
                {
                    cmd.Parameters.Add(param);
                }
            }

            ConnectionState connState = _conn.State;
            if (connState == ConnectionState.Closed)
            {
                // A failure to open is not caught and leaves this method as an exception, unlike
                // failures of the command itself.
                _conn.Open();
            }

            // An eDBTipoRisultato value not listed here runs nothing and returns an empty DataSet.
            switch (TipoRisultato)
            {
                // Produces one table with a single RESULT column and one row that holds OK, or the
                // exception message when the command fails.
                case eDBTipoRisultato.NONE:
                    ds.Tables.Add().Columns.Add("RESULT");

                    dr = ds.Tables[0].NewRow();

                    try
                    {
                        cmd.ExecuteNonQuery();
                        dr["RESULT"] = "OK";
                    }
                    catch (Exception ex)
                    {
                        dr["RESULT"] = ex.Message;
                    }

                    ds.Tables[0].Rows.Add(dr);
                    break;

                case eDBTipoRisultato.SCALARE:
                    ds.Tables.Add().Columns.Add("RESULT");

                    dr = ds.Tables[0].NewRow();

                    try
                    {
                        // The RESULT column was added without a type, which makes it a string
                        // column, so the scalar and an error message share the same text cell.
                        dr["RESULT"] = cmd.ExecuteScalar();
                    }
                    catch (Exception ex)
                    {
                        dr["RESULT"] = ex.Message;
                    }

                    ds.Tables[0].Rows.Add(dr);

                    break;

                case eDBTipoRisultato.DATASET:
                    try
                    {
                        // DataTable.Load moves the reader on to the next result set and closes it
                        // after the last one, so the loop adds one table per result set.
                        IDataReader reader = cmd.ExecuteReader();
                        ds.Tables.Add().Load(reader);
                        while (!reader.IsClosed)
                        {
                            ds.Tables.Add().Load(reader);
                        }
                        reader.Close();

                        reader.Dispose();
                        reader = null;
                    }
                    catch (Exception ex)
                    {
                        // Tables loaded before the failure stay in the set, and this error table
                        // is added after them.
                        DataTable dtErr = ds.Tables.Add();
                        dtErr.Columns.Add("RESULT");

                        dr = dtErr.NewRow();
                        dr["RESULT"] = ex.Message;
                        dtErr.Rows.Add(dr);
                    }
                    break;
            }

            if (connState == ConnectionState.Closed)
            {
                _conn.Close();
            }

            // Clearing detaches the caller's parameter objects before disposal, so the same
            // objects can be added to another command; SqlClient refuses a parameter still held by
            // another parameter collection.
            cmd.Parameters.Clear();
            cmd.Dispose();
            cmd = null;

            return ds;
        }
    }
}
