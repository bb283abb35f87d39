/*
 * Runs a stored procedure through the Entity Framework context and returns its rows as entities of
 * T. LoadFromAS renders the filter expressions as one SQL Server 2012 condition string joined with
 * AND, and the orders as one comma-separated list. It then passes both strings as the two
 * parameters of EXEC. The result wraps the raw SQL query, so further operators run on the rows the
 * procedure returns.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq.Expressions;
using System.Text;
using System.Linq;
using ZALVATIA.Data.Shared.EF;
using System.Linq.Dynamic;
using ZALVATIA.Data.EPSSQL;

namespace ZALVATIA.Data.EF
{
    public abstract class EFISeriesProvider<T> : EFProvider<T> where T : EFEntity
    {
        protected IQueryable<T> LoadFromAS(string sp, IList<EPSSQLExpression> Expressions, IList<EPSSQLOrder> Orders, IEFISeriesEntity entity)
        {
            StringBuilder expStringB = new StringBuilder();
            string strsep = string.Empty;
            // When the entity has a non-empty SSRK, a condition that SSRK equals a single space is
            // appended; a null Expressions list is replaced by a new one, and a list passed in by
            // the caller gets the extra item added to it.
            if (entity != null && !entity.SSRK.Equals(string.Empty))
            {
                if (Expressions == null)
                {
                    Expressions = this.getZALVATIAExpressionsList();
                }
                Expressions.Add(EPSSQLExpression.EQ(entity.SSRK, " "));
            }
            if (Expressions != null && Expressions.Count > 0)
            {
                foreach (EPSSQLExpression esqle in Expressions)
                {
                    // Single quotes in each rendered condition are doubled, e.g. a'b becomes a''b,
                    // and every condition after the first is prefixed with AND.
                    expStringB.Append(string.Format("{0}{1}", strsep, esqle.getSQLString(eDBTipo.SQL_SERVER2012).Replace("'", "''")));
                    strsep = " AND ";
                }
            }


            StringBuilder ordStringB = new StringBuilder();
            strsep = string.Empty;
            if (Orders != null && Orders.Count > 0)
            {
                foreach (EPSSQLOrder esqlo in Orders)
                {
                    ordStringB.Append(string.Format("{0}{1}", strsep, esqlo.getSQL()));
                    strsep = ", ";
                }
            }
            
            // The procedure name is formatted into the command text, while the filter and order
            // strings go in as @p0 and @p1; either string is empty when no items were given.
            var r = Ctx.Database.SqlQuery<T>(string.Format("EXEC {0} @p0, @p1", sp), expStringB.ToString(), ordStringB.ToString()).AsQueryable();

            expStringB.Clear();
            expStringB = null;

            ordStringB.Clear();
            ordStringB = null;

            return r;
        }
    }
}
