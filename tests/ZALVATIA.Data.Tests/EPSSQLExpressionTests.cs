/*
 * Pins the SQL text that getSQLString writes for each operator and database kind, without touching
 * a database.
 */
using System;
using Xunit;
using ZALVATIA.Data.EPSSQL;

namespace ZALVATIA.Data.Tests
{
    public class EPSSQLExpressionTests
    {
        [Fact]
        public void getSQLString_GivesTheFilterTextThatLoadFromASSends()
        {
            // Under SQL_SERVER2012 each expression is wrapped in parentheses; a quote in a string
            // is doubled, LIKE wraps the value in %, true becomes 1, and DBNull turns = and <>
            // into IS NULL and IS NOT NULL.
            Assert.Equal("(ETA = 5)", EPSSQLExpression.EQ("ETA", 5).getSQLString(eDBTipo.SQL_SERVER2012));
            Assert.Equal("(ETA > 5)", EPSSQLExpression.GT("ETA", 5).getSQLString(eDBTipo.SQL_SERVER2012));
            Assert.Equal("(ETA BETWEEN 10 AND 40)", EPSSQLExpression.BTW("ETA", 10, 40).getSQLString(eDBTipo.SQL_SERVER2012));
            Assert.Equal("(NOME = 'O''Neil')", EPSSQLExpression.EQ("NOME", "O'Neil").getSQLString(eDBTipo.SQL_SERVER2012));
            Assert.Equal("(NOME <> 'Anna')", EPSSQLExpression.NE("NOME", "Anna").getSQLString(eDBTipo.SQL_SERVER2012));
            Assert.Equal("(NOME LIKE '%nn%')", EPSSQLExpression.LIKE("NOME", "nn").getSQLString(eDBTipo.SQL_SERVER2012));
            Assert.Equal("(ATTIVO = 1)", EPSSQLExpression.EQ("ATTIVO", true).getSQLString(eDBTipo.SQL_SERVER2012));
            Assert.Equal("(NOTE IS NULL)", EPSSQLExpression.EQ("NOTE", DBNull.Value).getSQLString(eDBTipo.SQL_SERVER2012));
            Assert.Equal("(NOTE IS NOT NULL)", EPSSQLExpression.NE("NOTE", DBNull.Value).getSQLString(eDBTipo.SQL_SERVER2012));
        }

        [Fact]
        public void getSQLString_WritesADateInEachDialect()
        {
            DateTime d = new DateTime(2026, 12, 13);
            // Dates are written without the outer parentheses: SQL Server converts a day-first
            // string, while Access puts a month-first date between # marks.
            Assert.Equal("DATA = CONVERT(DATETIME,'13/12/2026',103)", EPSSQLExpression.EQ("DATA", d).getSQLString(eDBTipo.SQL_SERVER));
            Assert.Equal("DATA >= CONVERT(DATETIME,'13/12/2026',103)", EPSSQLExpression.GE("DATA", d).getSQLString(eDBTipo.SQL_SERVER));
            // A date range gets no parentheses even under SQL_SERVER2012, unlike the numeric
            // BETWEEN above.
            Assert.Equal("DATA BETWEEN CONVERT(DATETIME,'13/12/2026',103) AND CONVERT(DATETIME,'31/12/2026',103)", EPSSQLExpression.BTW("DATA", d, new DateTime(2026, 12, 31)).getSQLString(eDBTipo.SQL_SERVER2012));
            Assert.Equal("DATA = #12/13/2026#", EPSSQLExpression.EQ("DATA", d).getSQLString(eDBTipo.MS_ACCESS));
            Assert.Equal("DATA BETWEEN #12/13/2026# AND #12/31/2026#", EPSSQLExpression.BTW("DATA", d, new DateTime(2026, 12, 31)).getSQLString(eDBTipo.MS_ACCESS));
        }
    }
}
