#region Using

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Text;
using System.Web;

#endregion

namespace ZALVATIA.Data.EPSSQL
{
    /// <summary>
    /// Classe per esecuzione Query SQL
    /// </summary>
    public class EPSSQLQuery
    {
        /// <summary>
        /// Copia dell'oggetto EPSSQLDBAdapter passato nel costruttore
        /// </summary>
        private EPSSQLDBAdapter _da;
        /// <summary>
        /// Tipo Database su cui agisce la Query
        /// </summary>
        private eDBTipo _DBTipo;
        /// <summary>
        /// Se true la query gira in una richiesta web e prende il SessionID da HttpContext
        /// </summary>
        private bool _WebMode;
        /// <summary>
        /// Tipo dell'Entity di dominio
        /// </summary>
        private Type _DomainEntityType;
        /// <summary>
        /// Oggetto dell'Entity di dominio
        /// </summary>
        private EPSSQLEntity _DomEntity;
        /// <summary>
        /// Lista di espressioni WHERE SQL
        /// </summary>
        private IList<EPSSQLExpression> _lExpressions = null;
        /// <summary>
        /// Lista di ordinamenti ORDER BY SQL
        /// </summary>
        private IList<EPSSQLOrder> _lOrders = null;
        /// <summary>
        /// Lista di parametri
        /// </summary>
        private IList<IDataParameter> _lParamsSQL = null;

        /// <summary>
        /// COSTRUTTORE
        /// </summary>
        internal EPSSQLQuery(Type DomainEntityType, EPSSQLDBAdapter Adapter, eDBTipo DBTipo, bool WebMode)
        {
            // Builds and runs SELECT, INSERT, UPDATE and DELETE for one domain entity type, using
            // the adapter's commands for each.
            _da = Adapter;
            _DBTipo = DBTipo;
            _WebMode = WebMode;

            // With a null type, _DomEntity stays null, so only executeSQL, executeSQLPaged and the
            // parameter helpers can be used; select, insert, update and delete all read
            // _DomEntity.Mapper.
            if (DomainEntityType != null)
            {
                _DomainEntityType = DomainEntityType;
                // This instance is only a template, read for its Mapper, ID and DLogica flag;
                // Activator needs a public parameterless constructor on the type.
                _DomEntity = (EPSSQLEntity)Activator.CreateInstance(DomainEntityType);
            }
            // The lists start empty, so the Count checks need no null guard; the list overloads of
            // addWhere and addOrder replace them.
            _lExpressions = new List<EPSSQLExpression>();
            _lOrders = new List<EPSSQLOrder>();
            _lParamsSQL = new List<IDataParameter>();
        }

        /// <summary>
        /// Esegue la query di SELECT
        /// </summary>
        /// <param name="LoadDLogica">Se true viene  caricato anche un oggetto la cui data di cancellazione logica è valorizzata con un valore diverso da null.</param>
        /// <param name="PageNumber">Utilizzato per la paginazione dei risultati. Numero della pagina da caricare.</param>
        /// <param name="PageSize">Utilizzato per la paginazione dei risultati. Numero di oggetti che in una pagina</param>
        /// <returns></returns>
        public EPSSQLCollection select(bool LoadDLogica, int? PageNumber, int? PageSize)
        {
            //Inizializzo la collection di ritorno
            EPSSQLCollection retValue = null;

            //Creo la stored per il comando (SELECT + FROM + WHERE + ORDER)
            _da.SelectCommand.CommandText = createSELECT(LoadDLogica, PageNumber, PageSize);

            //Istanzio la nuova collection di Entity
            retValue = new EPSSQLCollection(_DomainEntityType);
            //Inizializzo il Dataset che conterrà tutti i dati
            DataSet ds = _da.executeSQL();
            //Inserisco il dataTable riempito dalla Query dentro la Collection
            retValue.Table = ds.Tables[0];
            //Verifico se sono in paginazione
            switch (_DBTipo)
            {
                // Only SQL Server fills the page properties, because only its paged batch returns
                // the COUNT(*) as a second result set (Tables[1]); on other databases all rows
                // come back and the page properties stay unset.
                case eDBTipo.SQL_SERVER:
                case eDBTipo.SQL_SERVER2012:
                    //se sto eseguendo una paginazione
                    if (PageNumber.HasValue && PageSize.HasValue)
                    {
                        //inserisco il pagenumber
                        retValue.PageNumber = PageNumber;
                        //inserisco il pageSize
                        retValue.PageSize = PageSize;
                        //recuperare il totalRows e inseriscilo nella collection
                        retValue.TotalRows = (int?)ds.Tables[1].Rows[0][0];
                    }
                    break;
                default:
                    break;
            }
            //Rilascio il DataSet
            ds = null;
            //ritono la collection valorizzata
            return retValue;
        }
        /// <summary>
        /// Crea lo statement sql per la query di SELECT.
        /// Popola anche _da.SelectCommand.Parameters con i parametri definiti nelle Espressioni
        /// </summary>
        /// <param name="LoadDLogica">Se true viene caricato anche un oggetto la cui data di cancellazione logica è valorizzata con un valore diverso da null</param>
        /// <returns></returns>
        private string createSELECT(bool LoadDLogica, int? PageNumber, int? PageSize)
        {
            string Select = "";

            //Crea una stringa che servirà per la SELECT relativa alla paginazione
            StringBuilder SelectPart = new StringBuilder();
            //Crea una stringa per la FROM
            StringBuilder FromPart = new StringBuilder();
            //Crea una stringa per la WHERE
            StringBuilder WherePart = new StringBuilder();
            //Crea una stringa per la ORDER
            StringBuilder OrderPart = new StringBuilder();
            //Crea una stringa per la debugstring
            StringBuilder DebugString = new StringBuilder();

            // The session ID names the temp table, so concurrent web sessions do not collide;
            // outside web mode, or with no session, every call uses #temp. In web mode
            // HttpContext.Current must be non-null.
            string SessionID = _WebMode && HttpContext.Current.Session != null ? HttpContext.Current.Session.SessionID : "temp";
            //SQL_SERVER2012 pagina come SQL_SERVER
            bool SqlServer = _DBTipo == eDBTipo.SQL_SERVER || _DBTipo == eDBTipo.SQL_SERVER2012;

            #region select

            // SELECT ... INTO fails if the target table already exists, so any #table left by an
            // earlier paged call on the connection is dropped first.
            if (PageNumber != null & PageSize != null & SqlServer)
            {
                SelectPart.Append(string.Format("IF OBJECT_ID(N'tempdb..#{0}', N'U') IS NOT NULL DROP TABLE #{0}; ", SessionID));
            }
            //Dichiaro la SELECT specificando i campi da recuperare
            SelectPart.Append("SELECT ");
            string separator = "";
            // Each column is aliased, so the result columns carry the mapper aliases; the paged
            // outer SELECT later lists the same aliases in the same order.
            foreach (EPSSQLMapperField field in _DomEntity.Mapper.Fields)
            {
                SelectPart.Append(string.Format("{0}{1} AS {2}", separator, field.SQLColumn, field.SQLColumnAlias));
                separator = ", ";
                
            }

            if (PageNumber != null & PageSize != null & SqlServer)
            {
                // INTO must come after the column list and before FROM.
                SelectPart.Append(string.Format(" INTO #{0} ", SessionID));
            }
            #endregion

            // Reads use TableSelect, which also qualifies DBDEL below, while writes use
            // Mapper.Table.
            FromPart.Append(string.Format("FROM {0} ", _DomEntity.Mapper.TableSelect));

            //Costruisco la WHERE

            //Svuoto i parametri
            _da.SelectCommand.Parameters.Clear();
            // The first condition opens with "WHERE " and later ones with " AND "; with no
            // expressions, the logical-delete filter opens the clause itself.
            separator = "WHERE ";
            //Verifico la presenza di espressioni
            if (_lExpressions.Count > 0)
            {
                //Costruisco la parte di WHERE
                foreach (EPSSQLExpression e in _lExpressions)
                {
                    // Parameters are added to SelectCommand, cleared just above so values from a
                    // previous query do not remain, before their placeholder text is rendered.
                    e.createSQLParameters(_DomEntity.Mapper, _da.SelectCommand);
                    WherePart.Append(string.Format("{0}{1}", separator, e.getParamSQLString(_DomEntity.Mapper, _DBTipo)));
                    separator = " AND ";
                }

                //Preparo la debugstring
                string debugSeparator = "";
                foreach (IDbDataParameter ParamSQL in _da.SelectCommand.Parameters)
                {
                    DebugString.Append(string.Format("{0}{1} = {2}({3})", debugSeparator, ParamSQL.ParameterName, ParamSQL.Value, ParamSQL.DbType));
                    debugSeparator = ", ";
                }
            }
            //Controllo se la classe è a cancellazione logica
            //Per specificare eventualmente di accedere anche alle entità logiche cancellate
            if (_DomEntity.DLogica && !LoadDLogica)
            {
                // Rows with DBDEL 0 or NULL are kept, matching createDELETE, which sets DBDEL to
                // true.
                WherePart.Append(String.Format("{0}(({1}.DBDEL = 0) OR ({1}.DBDEL IS NULL))", separator, _DomEntity.Mapper.TableSelect));
            }

            //Costruisco la ORDER
            separator = "ORDER BY ";
            //Verifico la presenza di ordinamenti
            if (_lOrders.Count > 0)
            {
                if (!SqlServer)
                {
                    foreach (EPSSQLOrder o in _lOrders)
                    {
                        OrderPart.Append(string.Format("{0}{1}", separator, o.getSQL(_DomEntity.Mapper)));
                        separator = ", ";
                    }
                }
                else
                {
                    foreach (EPSSQLOrder o in _lOrders)
                    {
                        // In paged mode this ORDER BY text goes inside ROW_NUMBER() OVER(...) on
                        // the temp table, not after the FROM clause, and getSQL is told which case
                        // applies.
                        OrderPart.Append(string.Format("{0}{1}", separator, o.getSQL(_DomEntity.Mapper, (PageNumber != null & PageSize != null))));
                        separator = ", ";
                    }

                }

                //Altrimenti verifico la presenza del campo DBDATEINS
            }
            else if (_DomEntity.Mapper.findField("DBDATEINS"))
            {
                if (!SqlServer)
                {
                    // With no explicit orders, entities mapping DBDATEINS are sorted by insertion
                    // date, ascending.
                    OrderPart.Append(string.Format("{0}{1}", separator, EPSSQLOrder.Order("DBDATEINS", EPSSQLOrder.eOrderType.ASC).getSQL(_DomEntity.Mapper)));
                }
                else
                {
                    OrderPart.Append(string.Format("{0}{1}", separator, EPSSQLOrder.Order("DBDATEINS", EPSSQLOrder.eOrderType.ASC).getSQL(_DomEntity.Mapper, PageNumber != null & PageSize != null)));
                }

                //Altrimenti per la paginazione ordino in automatico per ID
            }
            else if (PageNumber != null & PageSize != null)
            {
                // As a last resort while paging, rows are sorted by ID ascending, so ROW_NUMBER()
                // OVER always gets an ORDER BY.
                OrderPart.Append(string.Format("{0}{1}", separator, EPSSQLOrder.Order(_DomEntity.Mapper.ID.Alias, EPSSQLOrder.eOrderType.ASC).getSQL(_DomEntity.Mapper, true)));
            }


            //costruisco la stored procedure completa
            if (SqlServer)
            {
                // The batch runs as drop, fill the temp table, select the page, then count;
                // select() relies on the page rows being Tables[0] and the total being Tables[1].
                if (PageNumber != null & PageSize != null)
                {
                    separator = "";
                    // Only the aliases are listed, so the ROWNUM helper column is not returned.
                    StringBuilder columnsForSelect = new StringBuilder();
                    foreach (EPSSQLMapperField field in _DomEntity.Mapper.Fields)
                    {
                        columnsForSelect.Append(string.Format("{0}{1}", separator, field.SQLColumnAlias));
                        separator = ", ";

                    }
                    // Pages start at 1: PageNumber 3 with PageSize 20 gives ROWNUM 41 to 60, and
                    // PageNumber 0 gives -19 to 0, which returns no rows.
                    Select = string.Format(
                    "{0} {1} {2};" +
                    "{3} {4} {5}",
                        SelectPart.ToString(),
                        FromPart.ToString(),
                        WherePart.ToString(),
                        string.Format("WITH T_ROWS AS ( SELECT ROW_NUMBER() OVER({0}) As ROWNUM, #{1}.* FROM #{1})", OrderPart.ToString(), SessionID),
                        string.Format("SELECT {0} FROM T_ROWS WHERE ROWNUM BETWEEN {1} AND {2};", columnsForSelect, (PageNumber - 1) * PageSize + 1, ((PageNumber - 1) * PageSize) + PageSize),
                        string.Format("SELECT COUNT(*) FROM #{0}", SessionID));
                }
                else
                    Select = string.Format("{0} {1} {2} {3}",
                        SelectPart.ToString(),
                        FromPart.ToString(),
                        WherePart.ToString(),
                        OrderPart.ToString());
            }
            else
            {
                //costruisco la stored procedure completa
                Select = string.Format("{0} {1} {2} {3}",
                    SelectPart.ToString(),
                    FromPart.ToString(),
                    WherePart.ToString(),
                    OrderPart.ToString());
            }

            SelectPart = null;
            FromPart = null;
            WherePart = null;
            OrderPart = null;
            return Select;
        }

        /// <summary>
        /// Sostituisce la lista di espressioni per la WHERE di SELECT
        /// </summary>
        /// <param name="ExpressionsList">Lista di espressioni per la SELECT (WHERE)</param>
        public void addWhere(IList<EPSSQLExpression> ExpressionsList)
        {
            // This replaces the current list rather than adding to it, and a null list is ignored.
            // The caller's list is stored by reference, so later single adds go into that same
            // list.
            if (ExpressionsList != null) _lExpressions = ExpressionsList;
        }
        /// <summary>
        /// Aggiunge il passato parametro alla lista di espressioni icluse nella WHERE di SELECT
        /// </summary>
        /// <param name="Expression"></param>
        public void addWhere(EPSSQLExpression Expression)
        {
            // Null expressions are ignored.
            if (Expression != null) _lExpressions.Add(Expression);
        }

        /// <summary>
        /// Aggiorna la lista di ordinamenti
        /// </summary>
        /// <param name="OrdersList"></param>
        public void addOrder(IList<EPSSQLOrder> OrdersList)
        {
            // Replaces the order list by reference; a null list is ignored.
            if (OrdersList != null) _lOrders = OrdersList;
        }
        /// <summary>
        /// Aggiunge il passato parametro alla lista di ordinamenti
        /// </summary>
        /// <param name="Order"></param>
        public void addOrder(EPSSQLOrder Order)
        {
            _lOrders.Add(Order);
        }
        /// <summary>
        /// Esegue la query di UPDATE
        /// </summary>
        /// <param name="Entity">Entity su cui eseguire l'update</param>
        internal bool update(EPSSQLEntity Entity)
        {
            //Attribuzione della User nell'entity sulla di update
            if (Entity.DBUSER != null)
            {
                // DBUSERUPD changes only when DBUSER is set; otherwise it keeps its previous
                // value.
                Entity.DBUSERUPD = Entity.DBUSER;
            }
            //Attribuzione della data nell'update
            Entity.DBDATEUPD = DateTime.Now;
            //Verifico se la connessione al DB è aperta
            if (_da.UpdateCommand.Connection.State == ConnectionState.Open)
            {
                //E se si la chiudo
                _da.UpdateCommand.Connection.Close();
            }
            //Creo l'istruzione preparata
            _da.UpdateCommand.CommandText = createUPDATE(Entity);
            //Apro la connessione al DB
            _da.UpdateCommand.Connection.Open();
            // ret is declared outside the try, so the finally block can close the connection even
            // when ExecuteNonQuery throws.
            int ret;
            try
            {
                //Eseguo l'update e restituisco il risultato
                ret = _da.UpdateCommand.ExecuteNonQuery();
            }
            finally
            {
                //Chiudo la connessione al DB
                _da.UpdateCommand.Connection.Close();
            }
            //Azzero il cmapo Changed su tutti i campi della collection modificata
            foreach (EPSSQLMapperField field in Entity.Mapper.Fields)
            {
                // If execution throws, this loop is not reached, the Changed flags stay set, and a
                // retry sends the same columns again. The flags are cleared even when no row
                // matched.
                field.Changed = false;
            }
            // True when at least one row had the given ID.
            return ret > 0;
        }
        /// <summary>
        /// Aggiorna i Database
        /// </summary>
        /// <param name="List">La lista degli oggetti da modificare</param>
        internal int update(IList<EPSSQLEntity> List)
        {
            // Counts entities whose update matched a row; an exception ends the loop after earlier
            // entities have already been executed.
            int i = 0;
            foreach (EPSSQLEntity o in List)
            {
                if (update(o))
                    i++;
            }
            return i;
        }
        /// <summary>
        /// Crea l'UPDATE
        /// </summary>
        /// <param name="Entity"></param>
        /// <returns></returns>
        private string createUPDATE(EPSSQLEntity Entity)
        {
            //Crea lo stringBuilder per UPDATE + SET
            StringBuilder strUpdateSet = new StringBuilder(string.Format("UPDATE {0} SET ", _DomEntity.Mapper.Table));
            //Crea lo stringBuilder per i parametri (DEBUGstring)
            StringBuilder strParams = new StringBuilder();
            //Azzera i parametri di UpdateCommand
            _da.UpdateCommand.Parameters.Clear();
            //Preparo il LOOP per UPDATE + SET + PARAM
            string separator = "";
            IDbDataParameter ParamSQL = null;
            foreach (EPSSQLMapperField field in Entity.Mapper.Fields)
            {
                // Only updatable fields changed since the last save are sent. The ID is left out
                // because its parameter name is reused by the WHERE clause below.
                if (field.Update && field.Alias != _DomEntity.Mapper.ID.Alias && field.Changed)
                {
                    //Preparo i parametri (DA INSERIRE in updatecommand.Parameters)
                    ParamSQL = _da.UpdateCommand.CreateParameter();
                    // Parameters are named after the column, e.g. column NAME becomes @NAME, so
                    // column names must be unique within the mapper.
                    ParamSQL.ParameterName = "@" + field.Column;
                    // The match is on the CLR short name; a nullable type such as int? is named
                    // Nullable`1 and gets no DbType here. Size is set only for fixed-width types.
                    switch (field.Type.Name)
                    {
                        case "Int16":
                            ParamSQL.DbType = DbType.Int16;
                            ParamSQL.Size = 2;
                            break;
                        case "Int32":
                            ParamSQL.DbType = DbType.Int32;
                            ParamSQL.Size = 4;
                            break;
                        case "Int64":
                            ParamSQL.DbType = DbType.Int64;
                            ParamSQL.Size = 8;
                            break;
                        case "Decimal":
                            ParamSQL.DbType = DbType.Decimal;
                            break;
                        case "Boolean":
                            ParamSQL.DbType = DbType.Boolean;
                            ParamSQL.Size = 1;
                            break;
                        case "String":
                            ParamSQL.DbType = DbType.String;
                            break;
                        case "DateTime":
                            ParamSQL.DbType = DbType.DateTime;
                            break;
                    }
                    // The value is read by alias, while the SQL uses the column name.
                    ParamSQL.Value = Entity[field.Alias];
                    _da.UpdateCommand.Parameters.Add(ParamSQL);

                    //Preparo la singola operazione
                    strUpdateSet.Append(string.Format("{0}{1} = {2}", separator, field.Column, ParamSQL.ParameterName));

                    //Preparo la debugstring
                    strParams.Append(string.Format("{0}{1} = {2}({3})", separator, ParamSQL.ParameterName, ParamSQL.Value, ParamSQL.DbType));

                    separator = ", ";

                    //Svuoto il parametro
                    ParamSQL = null;
                }
            }
            //Concludo con l'ID
            strUpdateSet.Append(string.Format(" WHERE {0} = @{1}", _DomEntity.Mapper.ID.Column, _DomEntity.Mapper.ID.Column));
            //preparo il parametro dell'id
            ParamSQL = _da.UpdateCommand.CreateParameter();
            // The ID parameter gets no DbType, so the provider infers it from the value.
            ParamSQL.ParameterName = "@" + _DomEntity.Mapper.ID.Column;
            ParamSQL.Value = Entity[_DomEntity.Mapper.ID.Alias];
            _da.UpdateCommand.Parameters.Add(ParamSQL);
            //debugstring
            strParams.Append(string.Format("{0}{1} = {2}({3})", separator, ParamSQL.ParameterName, ParamSQL.Value, ParamSQL.DbType));
            //svuoto il parametro
            ParamSQL = null;
            //Richiamo la stringa
            string SQLString = strUpdateSet.ToString();
            //Svuoto i parametri
            strUpdateSet = null;
            strParams = null;
            return SQLString;
        }

        /// <summary>
        /// Esegue la query di INSERT relativa all'Entity passata. Restituisce TRUE se l'entity è stata inserita correttamente nel DB con un ID valido maggiore di 0.
        /// </summary>
        /// <param name="Entity">Entity su cui eseguire l'update</param>
        internal bool insert(EPSSQLEntity Entity)
        {
            //Creo l'integer del resultcode
            int ResultCode = 0;
            //Attribuzione della User nell'entity sulla di update
            if (Entity.DBUSER != null)
            {
                // When DBUSER is set, a new row gets it as both insert and update user.
                Entity.DBUSERINS = Entity.DBUSER;
                Entity.DBUSERUPD = Entity.DBUSER;
            }
            //Attribuzione della data nell'update
            Entity.DBDATEINS = (Entity.DBDATEINS != DateTime.MinValue) ? Entity.DBDATEINS : DateTime.Now;
            // A DBDATEINS set by the caller, i.e. not MinValue, is kept; otherwise the current
            // time is used. DBDATEUPD is given the same value, so a new row's insert and update
            // times match.
            Entity.DBDATEUPD = Entity.DBDATEINS;
            //Verifico se la connessione al DB è aperta
            if (_da.InsertCommand.Connection.State == ConnectionState.Open)
            {
                //E se si la chiudo
                _da.InsertCommand.Connection.Close();
            }
            //Creo l'istruzione preparata
            _da.InsertCommand.CommandText = createINSERT(Entity);
            //Apro la connessione al DB
            _da.InsertCommand.Connection.Open();
            try
            {
                //Eseguo l'insert e restituisco il risultato
                int ret = _da.InsertCommand.ExecuteNonQuery();
                // The identity is read only when exactly one row was inserted, using
                // last_insert_rowid on SQLite and @@IDENTITY elsewhere. If parsing fails,
                // ResultCode stays 0: the entity ID is set to 0 and the method returns false.
                if (ret == 1)
                {
                    //Recupero scope identity
                    int.TryParse(
                        _da.executeSQL(_DBTipo == eDBTipo.SQLITE ? "SELECT last_insert_rowid()" : @"SELECT @@IDENTITY", CommandType.Text, null, eDBTipoRisultato.SCALARE).Tables[0].Rows[0]["RESULT"].ToString()
                        , out ResultCode);

                    //Attribuisco alla entity l'id
                    Entity[_DomEntity.Mapper.ID.Alias] = ResultCode;
                }
            }
            finally
            {
                //Chiudo la connessione al DB
                _da.InsertCommand.Connection.Close();
            }
            //Azzero il cmapo Changed su tutti i campi della collection modificata
            foreach (EPSSQLMapperField field in Entity.Mapper.Fields)
            {
                // The Changed flags are cleared even when no ID was obtained.
                field.Changed = false;
            }
            //Restituisco TRUE se il resultCode è maggiore di 0
            return (ResultCode > 0);
        }
        /// <summary>
        /// Aggiorna i Database
        /// </summary>
        /// <param name="List">La lista degli oggetti da modificare</param>
        internal int insert(IList<EPSSQLEntity> List)
        {
            // Counts only the entities that received an ID greater than 0.
            int i = 0;
            foreach (EPSSQLEntity o in List)
            {
                if (insert(o))
                {
                    i++;
                }
            }
            return i;
        }
        /// <summary>
        /// Crea l'INSERT
        /// </summary>
        /// <param name="Entity"></param>
        /// <returns></returns>
        private string createINSERT(EPSSQLEntity Entity)
        {
            //Crea lo stringBuilder per INSERT + FIELDS
            StringBuilder strInsert = new StringBuilder(string.Format("INSERT INTO {0} (", _DomEntity.Mapper.Table));
            //Crea lo stringBuilder per i parametri (DEBUGstring)
            StringBuilder strParams = new StringBuilder();
            //Azzera i parametri di InsertCommand
            _da.InsertCommand.Parameters.Clear();
            //Preparo il LOOP per INSERT + FIELDS VALUES + PARAM
            string separator = "";
            string strColumns = "";
            string strValues = "";

            // Fields come from the template mapper, while values are read from Entity, so both
            // must map the same aliases.
            foreach (EPSSQLMapperField field in _DomEntity.Mapper.Fields)
            {
                // The ID is left for the database to generate, and DBNull fields are omitted so
                // database defaults apply, e.g. NAME set and NOTE null gives INSERT INTO T (NAME)
                // VALUES (@NAME).
                if (field.Alias != _DomEntity.Mapper.ID.Alias && field.Update &&
                    !Entity.isFieldDBNull(field.Alias))
                {
                    switch (_DBTipo)
                    {
                        case eDBTipo.SQL_SERVER:
                        case eDBTipo.SQL_SERVER2012:
                            // SQL_SERVER ha la possibilità di inserire campi come identity di una tabella. (Autoincremento in MySQL)
                            // Per cui non ho la necessità di utilizzare il campo nell'istruzione 
                            strColumns += string.Format("{0}{1}", separator, field.Column);
                            break;
                        case eDBTipo.MS_ACCESS:
                        case eDBTipo.SQLITE:
                            strColumns += string.Format("{0}{1}", separator, field.Column);
                            break;
                    }
                    //Preparo i parametri (DA INSERIRE in updatecommand.Parameters)
                    IDbDataParameter ParamSQL = _da.InsertCommand.CreateParameter();
                    ParamSQL.ParameterName = "@" + field.Column;
                    //Attribuisco correttamente il tipo dei parametri e la dimensione in base al tipo
                    switch (field.Type.Name)
                    {
                        case "Int16":
                            ParamSQL.DbType = DbType.Int16;
                            ParamSQL.Size = 2;
                            break;
                        case "Int32":
                            ParamSQL.DbType = DbType.Int32;
                            ParamSQL.Size = 4;
                            break;
                        case "Int64":
                            ParamSQL.DbType = DbType.Int64;
                            ParamSQL.Size = 8;
                            break;
                        case "Decimal":
                            ParamSQL.DbType = DbType.Decimal;
                            break;
                        case "Boolean":
                            ParamSQL.DbType = DbType.Boolean;
                            ParamSQL.Size = 1;
                            break;
                        case "String":
                            ParamSQL.DbType = DbType.String;
                            break;
                        case "DateTime":
                            ParamSQL.DbType = DbType.DateTime;
                            break;
                    }
                    ParamSQL.Value = Entity[field.Alias];
                    _da.InsertCommand.Parameters.Add(ParamSQL);

                    //Preparo la singola operazione
                    strValues += string.Format("{0}{1}", separator, ParamSQL.ParameterName);

                    //Preparo la debugstring
                    strParams.Append(string.Format("{0}{1} = {2}({3})", separator, ParamSQL.ParameterName, ParamSQL.Value, ParamSQL.DbType));

                    separator = ", ";

                    //Svuoto il parametro
                    ParamSQL = null;
                }
            }
            //Concludo con il VALUES
            strInsert.Append(strColumns).Append(") VALUES (").Append(strValues).Append(")");
            //Richiamo la stringa
            string SQLString = strInsert.ToString();
            //Svuoto i parametri
            strInsert = null;
            strParams = null;
            return SQLString;
        }


        /// <summary>
        /// Esegue la query di DELETE
        /// </summary>
        /// <param name="Entity">Entity su cui eseguire l'update</param>
        internal bool delete(EPSSQLEntity Entity)
        {
            //Attribuzione della User nell'entity sulla di update
            if (Entity.DBUSER != null)
            {
                // When DBUSER is set it is recorded as the deleting user; createDELETE writes it
                // only for logical deletes.
                Entity.DBUSERDEL = Entity.DBUSER;
            }
            //Attribuzione della data nell'update
            Entity.DBDATEDEL = DateTime.Now;
            //crea la stored procedure del DELETE
            IDbCommand cmdAction = createDELETE(Entity);
            // Any open connection is closed first, so the Open below starts from a closed state.
            if (cmdAction.Connection.State == ConnectionState.Open)
            {
                cmdAction.Connection.Close();
            }
            int ret = 0;
            //Eseguo la query sul DB
            cmdAction.Connection.Open();
            try
            {
                // True when at least one row was affected, by either the DELETE or the
                // logical-delete UPDATE.
                ret = cmdAction.ExecuteNonQuery();
            }
            finally
            {
                cmdAction.Connection.Close();
            }
            //restituisco il risultato dell'operazione
            return ret > 0;
        }
        /// <summary>
        /// Aggiorna i Database
        /// </summary>
        /// <param name="List">La lista degli oggetti da eliminare</param>
        internal int delete(IList<EPSSQLEntity> List)
        {
            // Counts the entities for which a row was affected.
            int i = 0;
            foreach (EPSSQLEntity o in List)
            {
                if (delete(o))
                    i++;
            }
            return i;
        }
        /// <summary>
        /// Crea il DELETE
        /// </summary>
        /// <param name="Entity"></param>
        /// <returns></returns>
        private IDbCommand createDELETE(EPSSQLEntity Entity)
        {
            //Crea lo stringBuilder per DELETE oppure UPDATE + SET
            StringBuilder strDeleteSet = new StringBuilder();
            //Crea lo stringBuilder per i parametri (DEBUGstring)
            StringBuilder strParams = new StringBuilder();

            //Preparo il LOOP per DELETE + SET + PARAM
            string separator = "";
            IDbDataParameter ParamSQL = null;

            //La classe NON è a cancellazione logica
            if (!_DomEntity.DLogica)
            {
                //Azzera i parametri di DeleteCommand
                _da.DeleteCommand.Parameters.Clear();
                //Costruisco il comando per la cancellazione NON logica
                strDeleteSet.Append(string.Format("DELETE FROM {0} ", _DomEntity.Mapper.Table));
            }
            else
            {
                //Azzera i parametri di UpdateCommand
                _da.UpdateCommand.Parameters.Clear();
                //Costruisco il comando per la cancellazione 
                strDeleteSet.Append(string.Format("UPDATE {0} SET ", _DomEntity.Mapper.Table));
                //SQLite non accetta il nome della tabella davanti alle colonne di SET
                string SetTable = _DBTipo == eDBTipo.SQLITE ? "" : _DomEntity.Mapper.Table + ".";

                //Aggiungo il campo DBDEL
                //Preparo i parametri (DA INSERIRE in updatecommand.Parameters)
                ParamSQL = _da.UpdateCommand.CreateParameter();
                // Parameter names carry the table name, e.g. table ORDERS gives @ORDERS_DBDEL,
                // @ORDERSDBUSERDEL and @ORDERSDBDATEDEL.
                ParamSQL.ParameterName = "@" + _DomEntity.Mapper.Table + "_DBDEL";
                ParamSQL.DbType = DbType.Boolean;
                ParamSQL.Size = 1;
                // DBDEL true hides the row from createSELECT unless LoadDLogica is set.
                ParamSQL.Value = true;
                _da.UpdateCommand.Parameters.Add(ParamSQL);

                //Preparo la singola operazione
                strDeleteSet.Append(string.Format("{0}{1} = {2}", separator, SetTable + "DBDEL", ParamSQL.ParameterName));

                //Preparo la debugstring
                strParams.Append(string.Format("{0}{1} = {2}({3})", separator, ParamSQL.ParameterName, ParamSQL.Value, ParamSQL.DbType));

                separator = ", ";

                //Svuoto il parametro
                ParamSQL = null;

                //Aggiungo il campo DBUSERDEL
                //Preparo i parametri (DA INSERIRE in updatecommand.Parameters)
                ParamSQL = _da.UpdateCommand.CreateParameter();
                ParamSQL.ParameterName = "@" + _DomEntity.Mapper.Table + "DBUSERDEL";
                ParamSQL.DbType = DbType.String;
                ParamSQL.Value = Entity.DBUSERDEL;
                _da.UpdateCommand.Parameters.Add(ParamSQL);

                //Preparo la singola operazione
                strDeleteSet.Append(string.Format("{0}{1} = {2}", separator, SetTable + "DBUSERDEL", ParamSQL.ParameterName));

                //Preparo la debugstring
                strParams.Append(string.Format("{0}{1} = {2}({3})", separator, ParamSQL.ParameterName, ParamSQL.Value, ParamSQL.DbType));

                separator = ", ";

                //Svuoto il parametro
                ParamSQL = null;

                //Aggiungo il campo DBDATEDEL
                //Preparo i parametri (DA INSERIRE in updatecommand.Parameters)
                ParamSQL = _da.UpdateCommand.CreateParameter();
                ParamSQL.ParameterName = "@" + _DomEntity.Mapper.Table + "DBDATEDEL";
                ParamSQL.DbType = DbType.DateTime;
                // DBDATEDEL was set to the current time in delete() just before this was built.
                ParamSQL.Value = Entity.DBDATEDEL;
                _da.UpdateCommand.Parameters.Add(ParamSQL);

                //Preparo la singola operazione
                strDeleteSet.Append(string.Format("{0}{1} = {2}", separator, SetTable + "DBDATEDEL", ParamSQL.ParameterName));

                //Preparo la debugstring
                strParams.Append(string.Format("{0}{1} = {2}({3})", separator, ParamSQL.ParameterName, ParamSQL.Value, ParamSQL.DbType));

                separator = ", ";

                //Svuoto il parametro
                ParamSQL = null;
            }

            //concludo con l'ID
            strDeleteSet.Append(string.Format(" WHERE {0} = @{1}", _DomEntity.Mapper.ID.Column, _DomEntity.Mapper.ID.Column));

            //Se la classe NON è a cancellazione logica
            if (!_DomEntity.DLogica)
            {
                //Preparo il parametro dell'id
                ParamSQL = _da.DeleteCommand.CreateParameter();
                // A hard delete fills DeleteCommand, while a logical delete fills UpdateCommand;
                // only the command that will run has its parameters cleared.
                ParamSQL.ParameterName = "@" + _DomEntity.Mapper.ID.Column;
                ParamSQL.Value = Entity[_DomEntity.Mapper.ID.Alias];
                _da.DeleteCommand.Parameters.Add(ParamSQL);
                //aggiungo ai parametri per la debugstring
                strParams.Append(string.Format("{0}{1} = {2}({3})", separator, ParamSQL.ParameterName, ParamSQL.Value, ParamSQL.DbType));
                //svuoto il parametro
                ParamSQL = null;
                _da.DeleteCommand.CommandText = strDeleteSet.ToString();
            }
            //Se la classe è a cancellazione logica
            else
            {
                //Preparo il parametro dell'id
                ParamSQL = _da.UpdateCommand.CreateParameter();
                ParamSQL.ParameterName = "@" + _DomEntity.Mapper.ID.Column;
                ParamSQL.Value = Entity[_DomEntity.Mapper.ID.Alias];
                _da.UpdateCommand.Parameters.Add(ParamSQL);
                //aggiungo ai parametri per la debugstring
                strParams.Append(string.Format("{0}{1} = {2}({3})", separator, ParamSQL.ParameterName, ParamSQL.Value, ParamSQL.DbType));
                //svuoto il parametro
                ParamSQL = null;
                _da.UpdateCommand.CommandText = strDeleteSet.ToString();
            }
            //Svuoto i parametri
            strDeleteSet = null;
            strParams = null;

            //restituisco il comando appena costruito
            if (_DomEntity.DLogica)
            {
                // The returned command already holds its text and parameters; the caller only
                // opens the connection and executes.
                return _da.UpdateCommand;
            }
            else
            {
                return _da.DeleteCommand;
            }
        }

        /// <summary>
        /// Aggiunge un parametro alla lista dei parametri da utilizzare in esecuzioneSQL
        /// </summary>
        /// <param name="Param">Nome parametro</param>
        /// <param name="Tipo">Tipo parametro</param>
        /// <param name="Direction">Direzione parametro</param>
        /// <param name="Valore">Valore Parametro</param>
        public void addParamSQL(string Param, DbType Tipo, ParameterDirection Direction, Object Valore)
        {
            IDataParameter ParamSQL = null;
            // The parameter class must match the provider, so _DBTipo must be one of the three
            // listed types.
            switch (_DBTipo)
            {
                case eDBTipo.SQL_SERVER:
                case eDBTipo.SQL_SERVER2012:
                    ParamSQL = new SqlParameter();
                    break;
                case eDBTipo.MS_ACCESS:
                    ParamSQL = new OleDbParameter();
                    break;
                case eDBTipo.SQLITE:
                    ParamSQL = new SQLiteParameter();
                    break;
            }
            ParamSQL.ParameterName = Param;
            ParamSQL.DbType = Tipo;
            ParamSQL.Direction = Direction;
            ParamSQL.Value = Valore;
            // Parameters stay in _lParamsSQL and are sent with every executeSQL and
            // executeSQLPaged call until clearParamsSQL runs.
            _lParamsSQL.Add(ParamSQL);
            ParamSQL = null;
        }
        /// <summary>
        /// Restituisce il valore di un parametro in OUTPUT
        /// </summary>
        /// <param name="Param">Nome del parametro</param>
        /// <returns>Object</returns>
        public Object getParamSQLOutoutValue(string Param)
        {
            Object ret = null;
            foreach (IDataParameter p in _lParamsSQL)
            {
                // Names are matched case-sensitively. Only the first parameter with Direction
                // Output is returned, so InputOutput parameters give null. Read the value after
                // the execute call.
                if (p.ParameterName.Equals(Param))
                {
                    if (p.Direction.Equals(ParameterDirection.Output))
                    {
                        ret = p.Value;
                        break;
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Svuota la lista di parametri da utilizzare in esecuzioneSQL
        /// </summary>
        public void clearParamsSQL()
        {
            _lParamsSQL.Clear();
        }
        /// <summary>
        /// Esegue il comando SQL passato.
        /// Restituisce un DataSet
        /// </summary>
        /// <param name="SQL">Comando SQL da eseguire</param>
        /// <param name="TipoComando">Tipo di Comando SQL </param>
        /// <param name="TipoRisultato">Tipo di valore di ritorno. Poco utilizzato. Default DATASET</param>
        /// <returns palue="DataSet"></returns>
        public DataSet executeSQL(string SQL, CommandType TipoComando, eDBTipoRisultato TipoRisultato)
        {
            //Inserisco tutti i parametri recuperati dalla _lExpressions in _lParamsSQL
            if (TipoComando == CommandType.Text)
            {
                // Only Text commands get WHERE and ORDER BY appended; stored procedure names are
                // sent unchanged.
                string separator = "WHERE ";
                //Crea uno stringBuilder per la WHERE
                StringBuilder WHERE = new StringBuilder();
                //Aggiungo all'SQL la parte della WHERE presente nelle espressioni che sono diventate dei parametri (IDataParameter di SelectCommand)
                if (_lExpressions.Count > 0)
                {
                    foreach (EPSSQLExpression e in _lExpressions)
                    {
                        // Expressions are rendered as text with a null mapper, unlike
                        // createSELECT, which binds them as SelectCommand parameters.
                        WHERE.Append(string.Format("{0}{1}", separator, e.getSQLString(null, _DBTipo)));
                        separator = " AND ";
                    }
                }

                separator = "ORDER BY ";
                //Crea uno stringBuilder per la ORDER
                StringBuilder ORDER = new StringBuilder();
                //Aggiungo all'SQL la parte dell ORDER
                if (_lOrders.Count > 0)
                {
                    foreach (EPSSQLOrder o in _lOrders)
                    {
                        ORDER.Append(string.Format("{0}{1}", separator, o.getSQL(null)));
                        separator = ", ";
                    }
                }

                // SQL must end before any WHERE clause, e.g. "SELECT * FROM T" becomes "SELECT *
                // FROM T WHERE a AND b ORDER BY c"; with no expressions or orders only spaces are
                // added.
                SQL = string.Format("{0} {1} {2}", SQL, WHERE.ToString(), ORDER.ToString());
            }

            // _lParamsSQL is sent whatever the command type.
            return _da.executeSQL(SQL, TipoComando, _lParamsSQL, TipoRisultato);
        }
        /// <summary>
        /// Esegue il comando SQL passato in forma paginata
        /// </summary>
        /// <param name="SelectSQL">Comando SQL da eseguire</param>
        /// <param name="PageNumber">Indica il numero di pagina da restituire</param>
        /// <param name="PageSize">Indica il numero di record da restituire</param>
        /// <returns palue="DataSet"></returns>
        public DataSet executeSQLPaged(string SelectSQL, int PageNumber, int PageSize)
        {
            //Crea uno stringBuilder per visualizzazione QUERY
            StringBuilder sb = new StringBuilder();
            //La paginazione è disponibile solo per SQL Server
            switch (_DBTipo)
            {
                // Only SQL Server builds a batch; for other database types an empty command text
                // is passed on.
                case eDBTipo.SQL_SERVER:
                case eDBTipo.SQL_SERVER2012:
                    //Preparo la query per sql server
                    string separator = "WHERE ";
                    //Crea uno stringBuilder per la WHERE
                    StringBuilder WHERE = new StringBuilder();
                    //Aggiungo all'SQL la parte della WHERE presente nelle espressioni che sono diventate dei parametri (IDataParameter di SelectCommand)
                    if (_lExpressions.Count > 0)
                    {
                        foreach (EPSSQLExpression e in _lExpressions)
                        {
                            WHERE.Append(string.Format("{0}{1}", separator, e.getSQLString(null, _DBTipo)));
                            separator = " AND ";
                        }
                    }

                    separator = "ORDER BY ";
                    //Crea uno stringBuilder per la ORDER
                    StringBuilder ORDER = new StringBuilder();
                    //Aggiungo all'SQL la parte dell ORDER
                    if (_lOrders.Count > 0)
                    {
                        foreach (EPSSQLOrder o in _lOrders)
                        {
                            ORDER.Append(string.Format("{0}{1}", separator, o.getSQL(null)));
                            separator = ", ";
                        }
                    }

                    //Crea una stringa sessionID
                    string SessionID = _WebMode && HttpContext.Current.Session != null ? HttpContext.Current.Session.SessionID : "temp";
                    //Aggiungo la token di drop
                    sb.Append(string.Format("IF OBJECT_ID(N'tempdb..#{0}', N'U') IS NOT NULL DROP TABLE #{0};", SessionID));

                    //Aggiungo l'insert into
                    int index = SelectSQL.IndexOf("FROM", StringComparison.CurrentCultureIgnoreCase);
                    // The first "FROM" in any case is taken as the main clause, so SelectSQL must
                    // contain it there; if IndexOf returns -1, Insert throws.
                    SelectSQL = SelectSQL.Insert(index, string.Format(" INTO #{0} ", SessionID));
                    // WHERE is appended after the whole SelectSQL, so SelectSQL itself must have
                    // no WHERE or ORDER BY.
                    sb.Append(string.Format("{0} {1};", SelectSQL, WHERE.ToString()));

                    // ROW_NUMBER() needs an ORDER BY inside OVER, so at least one order must have
                    // been added.
                    sb.Append(string.Format("WITH T_ROWS AS ( SELECT ROW_NUMBER() OVER({0}) As ROWNUM, #{1}.* FROM #{1}) ", ORDER.ToString(), SessionID));
                    // SELECT * also returns ROWNUM. PageNumber 2 with PageSize 10 gives rows 11 to
                    // 20.
                    sb.Append(string.Format("SELECT * FROM T_ROWS WHERE ROWNUM BETWEEN {0} AND {1};", (PageNumber - 1) * PageSize + 1, ((PageNumber - 1) * PageSize) + PageSize));
                    // The total comes back as the second result set, Tables[1].
                    sb.Append(string.Format("SELECT COUNT(*) FROM #{0}", SessionID));
                    break;
            }
            return _da.executeSQL(sb.ToString(), CommandType.Text, _lParamsSQL, eDBTipoRisultato.DATASET);
        }
    }
}
