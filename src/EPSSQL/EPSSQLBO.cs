#region Using

using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

#endregion

namespace ZALVATIA.Data.EPSSQL
{
    /// <summary>
    /// Classe per Entity Provider Service
    /// </summary>
    public abstract class EPSSQLBO
    {
        /// <summary>
        /// Nothing in this class assigns _DAO or _EPSSQLCollectionType, yet every method goes
        /// through them, so a derived BO must set both before any call.
        /// </summary>
        protected EPSSQLDAO _DAO;

        /// <summary>
        /// The collection type tells the DAO which entity and table to work on, and LoadFromAS uses
        /// it to build the returned collection.
        /// </summary>
        protected Type _EPSSQLCollectionType;

        /// <summary>
        /// Carica l'elenco di oggetti corrispondente al tipo di Entity utilizzato dal BO
        /// </summary>
        /// <returns>EPSSQLCollection contenente tutti gli oggetti trovati nel DB per la tabella mappata dall'Entity</returns>
        public virtual EPSSQLCollection carica()
        {
            // Null page number and size ask the DAO for all rows, without paging.
            return _DAO.carica(_EPSSQLCollectionType, null, null);
        }
        /// <summary>
        /// Carica l'elenco di oggetti corrispondente al tipo di Entity utilizzato dal BO in forma paginata.
        /// </summary>
        /// <param name="PageNumber">Indica il numero di pagina da restituire.</param>
        /// <param name="PageSize">Indica la dimensione della pagina.</param>
        /// <returns>EPSSQLCollection contenente tutti gli oggetti trovati nel DB per la tabella mappata dall'Entity</returns>
        public virtual EPSSQLCollection carica(int PageNumber, int PageSize)
        {
            // This is the same DAO call as the unpaged load, but with the page values filled in.
            return _DAO.carica(_EPSSQLCollectionType, PageNumber, PageSize);
        }

        /// <summary>
        /// Carica una singolo oggetto in base all'ID passato
        /// </summary>
        /// <param name="ID">ID da ricercare nella tebella</param>
        /// <returns>EPSSQLEntity contenente l'oggetto caricato</returns>
        public virtual EPSSQLEntity carica(int ID)
        {
            // Loads a single entity by its ID and returns it, not a collection.
            return _DAO.carica(_EPSSQLCollectionType, ID);
        }

        /// <summary>
        /// Carica l'elenco di oggetti corrispondente al tipo di Entity utilizzato dal BO in base ai raffinamenti passati
        /// </summary>
        /// <param name="ExpressionsList">Lista di espressioni valide in WHERE</param>
        /// <param name="OrdersList">Lista di espressioni valide in ORDER</param>
        /// <param name="DLogica">Se TRUE carica anche gli oggetti cancellati logicamente, se FALSE carica solo gli oggetti validi</param>
        /// <returns>EPSSQLCollection contenente tutti gli oggetti trovati nel DB per la tabella mappata dall'Entity</returns>
        public virtual EPSSQLCollection carica(IList<EPSSQLExpression> ExpressionsList, IList<EPSSQLOrder> OrdersList, bool DLogica)
        {
            // Passing null for both paging values gives the unpaged, filtered load; DLogica true
            // also returns logically deleted rows.
            return _DAO.carica(_EPSSQLCollectionType, ExpressionsList, OrdersList, DLogica, null, null);
        }
        /// <summary>
        /// Carica l'elenco di oggetti corrispondente al tipo di Entity utilizzato dal BO in base ai raffinamenti passati.
        /// </summary>
        /// <param name="ExpressionsList">Lista di espressioni valide in WHERE</param>
        /// <param name="OrdersList">Lista di espressioni valide in ORDER</param>
        /// <param name="DLogica">Se TRUE carica anche gli oggetti cancellati logicamente, se FALSE carica solo gli oggetti validi</param>
        /// <param name="PageNumber">Indica il numero di pagina da restituire.</param>
        /// <param name="PageSize">Indica la dimensione della pagina.</param>
        /// <returns>EPSSQLCollection contenente tutti gli oggetti trovati nel DB per la tabella mappata dall'Entity</returns>
        public virtual EPSSQLCollection carica(IList<EPSSQLExpression> ExpressionsList, IList<EPSSQLOrder> OrdersList, bool DLogica, int PageNumber, int PageSize)
        {
            return _DAO.carica(_EPSSQLCollectionType, ExpressionsList, OrdersList, DLogica, PageNumber, PageSize);
        }

        /// <summary>
        /// Salva le modifiche apportate all'Entity passato
        /// </summary>
        /// <param name="Entity">Entity da modificare nel DB</param>
        /// <returns></returns>
        public virtual bool salva(EPSSQLEntity Entity)
        {
            // The entity overload returns the DAO's bool, and the collection overload returns the
            // DAO's count.
            return _DAO.salva(_EPSSQLCollectionType, Entity);
        }
        /// <summary>
        /// Salva le modifiche apportate alla Collection passata
        /// </summary>
        /// <param name="List">Collection da modificare nel DB</param>
        public virtual int salva(EPSSQLCollection List)
        {
            return _DAO.salva(_EPSSQLCollectionType, List);
        }

        /// <summary>
        /// Cancella l'Entity passato
        /// </summary>
        /// <param name="Entity">Entity che si vuole eliminare</param>
        public virtual bool cancella(EPSSQLEntity Entity)
        {
            return _DAO.cancella(_EPSSQLCollectionType, Entity);
        }
        /// <summary>
        /// Cancella la Collection passata
        /// </summary>
        /// <param name="List">Collection che si vuole eliminare</param>
        public virtual int cancella(EPSSQLCollection List)
        {
            return _DAO.cancella(_EPSSQLCollectionType, List);
        }

        /// <summary>
        /// Esegue la stored procedure passata per caricare la lista di entità propria del BO effettuando automaticamente il TRIM delle stringhe risultanti.
        /// ATTENZIONE!!! È possibile solo con i database di tipo SQLSERVER
        /// </summary>
        /// <param name="sp">La stored procedure da chiamare</param>
        /// <param name="Expressions">Lista delle espressioni da inserire nella WHERE</param>
        /// <param name="Orders">Lista degli ordinamenti da inserire nelllo stile ORDER BY</param>
        /// <returns>EPSSQLCollection contenente la lista di Entity restitutie dalla stored procedure</returns>
        public EPSSQLCollection LoadFromAS(string sp, IList<EPSSQLExpression> Expressions, IList<EPSSQLOrder> Orders)
        {
            //Crea uno stringBuilder per i filtri
            StringBuilder filtri = new StringBuilder();
            // Filters and orders reach the stored procedure as two quoted string arguments, with
            // single quotes doubled so the text stays inside the literals.
            string separator = string.Empty;
            // With null or empty Expressions the filter argument is an empty string; Orders
            // behaves the same way.
            if (Expressions != null && Expressions.Count > 0)
            {
                //Valorizzo lo stringbuilder per i filtri
                foreach (EPSSQLExpression e in Expressions)
                {
                    // Every expression is rendered in the SQL_SERVER2012 dialect, whatever
                    // database the DAO targets, and expressions are joined with " AND ", e.g. "e1
                    // AND e2".
                    filtri.Append(string.Format("{0}{1}", separator, e.getSQLString(eDBTipo.SQL_SERVER2012)));
                    separator = " AND ";
                }
            }
            //Crea uno stringBuilder per gli ordinamenti
            StringBuilder sorting = new StringBuilder();
            separator = string.Empty;
            if (Orders != null && Orders.Count > 0)
            {
                //Valorizzo lo stringbuilder per gli ordini
                foreach (EPSSQLOrder o in Orders)
                {
                    // Orders are joined with ", ", giving an ORDER BY list without the keyword.
                    sorting.Append(string.Format("{0}{1}", separator, o.getSQL()));
                    separator = ", ";
                }
            }
            //Recupero i dati
            DataTable dataTable = _DAO.getQuery().executeSQL(string.Format("EXEC {0} '{1}', '{2}'", sp, filtri.ToString().Replace("'", "''"), sorting.ToString().Replace("'", "''")), CommandType.Text, eDBTipoRisultato.DATASET).Tables[0];

            //svuoto lo stringBuilder
            filtri.Clear();
            filtri = null;
            sorting.Clear();
            sorting = null;
            //Ritorna la collection valorizzata con la dataTable pulita dagli spazi
            return new EPSSQLCollection(_EPSSQLCollectionType) { Table = TrimASResults(dataTable) };
        }

        /// <summary>
        /// Trims trailing whitespace from every string column in place and returns the same
        /// DataTable instance, so the caller's table is changed too.
        /// </summary>
        private DataTable TrimASResults(DataTable Table)
        {
            //recupero tutte le colonne del datatable
            IList<DataColumn> stringColumns = new List<DataColumn>();
            // String columns are collected first, so the type check runs once per column instead
            // of once per cell.
            foreach (DataColumn DC in Table.Columns)
            {
                //Recupero le colonne di tipo stringa
                if (DC.DataType.Equals(typeof(string)))
                {
                    stringColumns.Add(DC);
                }
            }

            //scorro le righe della tabella
            foreach (DataRow DR in Table.Rows)
            {
                //scorro le colonne stringa e ne eseguo il trimEnd
                foreach (DataColumn DC in stringColumns)
                {
                    // DBNull cells are skipped so they stay null; calling ToString on them would
                    // store an empty string.
                    if (DR[DC] != DBNull.Value)
                    {
                        // Only the end is trimmed, e.g. "ABC   " becomes "ABC", while "  ABC"
                        // keeps its leading spaces.
                        DR[DC] = DR[DC].ToString().TrimEnd();
                    }
                }
            }
            //svuoto la lista
            stringColumns = null;

            return Table;
        }
    }
}
