/*
 * Builds one condition on a named property (equality, ordering, LIKE or BETWEEN) and renders it as
 * SQL text. Instances come from the static factories or from FromString parsing text such as "Age
 * >= 18". getSQLString writes values straight into the SQL as literals, formatted by type and, for
 * dates, by database kind. The parameter path takes two steps on the same instance:
 * createSQLParameters adds IDbDataParameter objects to a command and keeps them in _p1 and _p2,
 * then getParamSQLString emits text that names those parameters. An optional EPSSQLMapper maps the
 * property name to a column and supplies the declared field type.
 */
namespace ZALVATIA.Data.EPSSQL
{
    using System;
    using System.Data;

    public class EPSSQLExpression
    {
        /// <summary>
        /// Which operator the expression applies; every renderer switches on it to pick the SQL
        /// operator text.
        /// </summary>
        private eSQLStatement _Statement;
        /// <summary>
        /// Matched against mapper field aliases; without a mapper it is written into the SQL as the
        /// column name.
        /// </summary>
        private string _PropertyName;
        private object _PropertyValue1;
        /// <summary>
        /// Upper bound, used only by BTW; the other factories leave it null.
        /// </summary>
        private object _PropertyValue2;
        /// <summary>
        /// Set by createSQLParameters and read back by getParamSQLString for the parameter names;
        /// _p2 is filled only for BTW.
        /// </summary>
        private IDbDataParameter _p1;
        private IDbDataParameter _p2;
        /// <summary>
        /// BTW is the only member that needs two values; FromString never produces it because it is
        /// not in that method's operator list.
        /// </summary>
        private enum eSQLStatement
        {
            EQ, NE, LE, LT, GE, GT, LIKE, BTW
        }
        /// <summary>
        /// The seven single-value factories, this one through LIKE, differ only in the statement
        /// they store; the second value stays null.
        /// </summary>
        public static EPSSQLExpression EQ(string PropertyName, object Value)
        {   // PropertyValue = Value
            EPSSQLExpression Expression = new EPSSQLExpression();
            Expression._Statement = eSQLStatement.EQ;
            Expression._PropertyName = PropertyName;
            Expression._PropertyValue1 = Value;
            return Expression;
        }

        public static EPSSQLExpression NE(string PropertyName, object Value)
        {   // PropertyValue <> Value
            EPSSQLExpression Expression = new EPSSQLExpression();
            Expression._Statement = eSQLStatement.NE;
            Expression._PropertyName = PropertyName;
            Expression._PropertyValue1 = Value;
            return Expression;
        }

        public static EPSSQLExpression LE(string PropertyName, object Value)
        {   // PropertyValue <= Value
            EPSSQLExpression Expression = new EPSSQLExpression();
            Expression._Statement = eSQLStatement.LE;
            Expression._PropertyName = PropertyName;
            Expression._PropertyValue1 = Value;
            return Expression;
        }

        public static EPSSQLExpression LT(string PropertyName, object Value)
        {   // PropertyValue < Value
            EPSSQLExpression Expression = new EPSSQLExpression();
            Expression._Statement = eSQLStatement.LT;
            Expression._PropertyName = PropertyName;
            Expression._PropertyValue1 = Value;
            return Expression;
        }

        public static EPSSQLExpression GE(string PropertyName, object Value)
        {   // PropertyValue >= Value
            EPSSQLExpression Expression = new EPSSQLExpression();
            Expression._Statement = eSQLStatement.GE;
            Expression._PropertyName = PropertyName;
            Expression._PropertyValue1 = Value;
            return Expression;
        }

        public static EPSSQLExpression GT(string PropertyName, object Value)
        {   // PropertyValue > Value
            EPSSQLExpression Expression = new EPSSQLExpression();
            Expression._Statement = eSQLStatement.GT;
            Expression._PropertyName = PropertyName;
            Expression._PropertyValue1 = Value;
            return Expression;
        }

        public static EPSSQLExpression LIKE(string PropertyName, object Value)
        {   // PropertyValue LIKE Value
            EPSSQLExpression Expression = new EPSSQLExpression();
            Expression._Statement = eSQLStatement.LIKE;
            Expression._PropertyName = PropertyName;
            Expression._PropertyValue1 = Value;
            return Expression;
        }

        /// <summary>
        /// Both bounds are kept as given; SQL BETWEEN includes both ends, so BTW("Age", 18, 30)
        /// matches 18 and 30 themselves.
        /// </summary>
        public static EPSSQLExpression BTW(string PropertyName, object Value1, object Value2)
        {   // PropertyValue BETWEEN Value1 AND Value2
            EPSSQLExpression Expression = new EPSSQLExpression();
            Expression._Statement = eSQLStatement.BTW;
            Expression._PropertyName = PropertyName;
            Expression._PropertyValue1 = Value1;
            Expression._PropertyValue2 = Value2;
            return Expression;
        }

        /// <summary>
        /// Parses "Name op Value" text by splitting at the first operator in the try order that
        /// occurs in it. The value is always kept as a trimmed string, so the literal path quotes
        /// it unless a mapper declares a numeric field type.
        /// </summary>
        public static EPSSQLExpression FromString(string expression)
        {
            EPSSQLExpression Expression = null;

            // The two-character operators are tried before =, < and >
            foreach (eSQLStatement statement in new[] { eSQLStatement.NE, eSQLStatement.LE, eSQLStatement.GE, eSQLStatement.EQ, eSQLStatement.LT, eSQLStatement.GT, eSQLStatement.LIKE })
            {
                string op;
                switch (statement)
                {
                    case eSQLStatement.EQ:
                        op = "=";
                        break;
                    case eSQLStatement.NE:
                        op = "<>";
                        break;
                    case eSQLStatement.LE:
                        op = "<=";
                        break;
                    case eSQLStatement.LT:
                        op = "<";
                        break;
                    case eSQLStatement.GE:
                        op = ">=";
                        break;
                    case eSQLStatement.GT:
                        op = ">";
                        break;
                    case eSQLStatement.LIKE:
                        op = "LIKE";
                        break;
                    default:
                        op = null;
                        break;
                }
                if (op == null)
                    break;
                // A split count of 2 cuts only at the first match: in "Age >= 18", <> and <= miss
                // and >= gives "Age " and " 18", trimmed to Age and 18; splitting on = instead
                // would have given "Age >" and " 18".
                var Args = expression.Split(new[] { op }, 2, StringSplitOptions.None);
                if (Args.Length > 1)
                {
                    Expression = new EPSSQLExpression();
                    Expression._PropertyName = Args[0].Trim();
                    Expression._Statement = statement;
                    Expression._PropertyValue1 = Args[1].Trim();
                    break;
                }
            }
            // Null when none of the operator texts occurs anywhere in the input.
            return Expression;
        }

        /// <summary>
        /// Predicate for Mapper.Fields.Find; it selects the field whose Alias equals _PropertyName
        /// by ordinal, case-sensitive string comparison.
        /// </summary>
        private bool predicateMapperField(EPSSQLMapperField Field)
        {
            if (Field.Alias == _PropertyName)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Renders the condition with the value embedded as a literal. The format depends on the
        /// field type name and, for dates, on DBTipo; a type or database kind not covered below
        /// leaves the result as an empty string.
        /// </summary>
        internal string getSQLString(EPSSQLMapper Mapper, eDBTipo DBTipo)
        {
            string sql = "";
            string Statement = "";
            string Column;
            switch (this._Statement)
            {
                case eSQLStatement.EQ:
                    Statement = " = ";
                    break;
                case eSQLStatement.NE:
                    Statement = " <> ";
                    break;
                case eSQLStatement.LE:
                    Statement = " <= ";
                    break;
                case eSQLStatement.LT:
                    Statement = " < ";
                    break;
                case eSQLStatement.GE:
                    Statement = " >= ";
                    break;
                case eSQLStatement.GT:
                    Statement = " > ";
                    break;
                case eSQLStatement.LIKE:
                    Statement = " LIKE ";
                    break;
                case eSQLStatement.BTW:
                    Statement = " BETWEEN ";
                    break;
            }
            Column = Mapper != null ? Mapper.nameAsSQLColumn(_PropertyName) : _PropertyName;
            // A DBNull value skips the mapper lookup, so its runtime type name DBNull selects the
            // IS NULL branch even when a mapper is present; otherwise the mapper's declared field
            // type takes precedence over the value's runtime type.
            Type fieldType = Mapper != null && _PropertyValue1 != DBNull.Value ? Mapper.Fields.Find(predicateMapperField).Type : _PropertyValue1.GetType();
            switch (fieldType.Name)
            {
                case "Byte":
                case "Int16":
                case "Int32":
                case "Int64":
                case "Decimal":
                    // Numbers go in unquoted; for BTW the fourth placeholder takes the upper
                    // bound, e.g. (Age BETWEEN 18 AND 30), while the other statements ignore
                    // _PropertyValue2.
                    sql = string.Format(_Statement == eSQLStatement.BTW ? "({0}{1}{2} AND {3})" : "({0}{1}{2})", Column, Statement, _PropertyValue1, _PropertyValue2);
                    break;
                case "Boolean":
                    // Booleans become 1 or 0, e.g. EQ("Active", true) gives (Active = 1); the cast
                    // requires the stored value itself to be a bool, whatever type the mapper
                    // declares.
                    sql = string.Format("({0}{1}{2})", Column, Statement, ((bool)_PropertyValue1 ? 1 : 0));
                    break;
                case "String":
                    switch (_Statement)
                    {
                        case eSQLStatement.EQ:
                        case eSQLStatement.NE:
                        case eSQLStatement.LE:
                        case eSQLStatement.LT:
                        case eSQLStatement.GE:
                        case eSQLStatement.GT:
                        case eSQLStatement.BTW:
                            // Single quotes are doubled before wrapping, so EQ("Nome", "O'Neil")
                            // yields (Nome = 'O''Neil'); a null second value converts to an empty
                            // string and is only placed into the text for BTW.
                            sql = string.Format(_Statement == eSQLStatement.BTW ? "({0}{1}'{2}' AND '{3}')" : "({0}{1}'{2}')", Column, Statement, Convert.ToString(_PropertyValue1).Replace("'", "''"), Convert.ToString(_PropertyValue2).Replace("'", "''"));
                            break;
                        case eSQLStatement.LIKE:
                            // LIKE always matches the value anywhere in the column: LIKE("Nome",
                            // "ana") becomes (Nome LIKE '%ana%').
                            sql = string.Format("({0}{1}'%{2}%')", Column, Statement, Convert.ToString(_PropertyValue1).Replace("'", "''"));
                            break;
                    }
                    break;
                case "DateTime":
                    switch (_Statement)
                    {
                        case eSQLStatement.EQ:
                        case eSQLStatement.NE:
                        case eSQLStatement.LE:
                        case eSQLStatement.LT:
                        case eSQLStatement.GE:
                        case eSQLStatement.GT:
                            switch (DBTipo)
                            {
                                case eDBTipo.SQL_SERVER_CE:
                                case eDBTipo.SQL_SERVER:
                                case eDBTipo.SQL_SERVER2012:
                                    // SQL Server kinds get day/month/year text with CONVERT style
                                    // 103, which reads that order. Only the date part is written,
                                    // so any time of day is dropped, and unlike the other branches
                                    // the result has no surrounding parentheses.
                                    sql = string.Format("{0}{1}CONVERT(DATETIME,'{2}',103)", Column, Statement, string.Format("{0:dd/MM/yyyy}", _PropertyValue1));
                                    break;
                                case eDBTipo.MS_ACCESS:
                                    // Access takes month/day/year text between # delimiters;
                                    // SQLite and any other kind match no case here, leaving sql
                                    // empty.
                                    sql = string.Format("{0}{1}#{2}#", Column, Statement, string.Format("{0:MM/dd/yyyy}", _PropertyValue1));
                                    break;
                            }
                            break;
                        case eSQLStatement.BTW:
                            switch (DBTipo)
                            {
                                case eDBTipo.SQL_SERVER_CE:
                                case eDBTipo.SQL_SERVER:
                                case eDBTipo.SQL_SERVER2012:
                                    sql = string.Format("{0}{1}CONVERT(DATETIME,'{2}',103) AND CONVERT(DATETIME,'{3}',103)", Column, Statement, string.Format("{0:dd/MM/yyyy}", _PropertyValue1), string.Format("{0:dd/MM/yyyy}", _PropertyValue2));
                                    break;
                                case eDBTipo.MS_ACCESS:
                                    sql = string.Format("{0}{1}#{2}# AND #{3}#", Column, Statement, string.Format("{0:MM/dd/yyyy}", _PropertyValue1), string.Format("{0:MM/dd/yyyy}", _PropertyValue2));
                                    break;
                            }
                            break;
                    }
                    break;
                case "DBNull":
                    // Only EQ gives (Col IS NULL); every other statement, LIKE and BTW included,
                    // gives (Col IS NOT NULL).
                    sql = string.Format("({0} IS {1}NULL)", Column, (_Statement.Equals(eSQLStatement.EQ) ? "" : "NOT "));
                    break;
            }
            return sql;
        }

        /// <summary>
        /// Mapper-free variant: the property name is the column, and the runtime type of the first
        /// value picks the format, so that value must not be null; the branches otherwise mirror
        /// the mapper overload.
        /// </summary>
        public string getSQLString(eDBTipo DBTipo)
        {
            string sql = "";
            string Statement = "";
            switch (this._Statement)
            {
                case eSQLStatement.EQ:
                    Statement = " = ";
                    break;
                case eSQLStatement.NE:
                    Statement = " <> ";
                    break;
                case eSQLStatement.LE:
                    Statement = " <= ";
                    break;
                case eSQLStatement.LT:
                    Statement = " < ";
                    break;
                case eSQLStatement.GE:
                    Statement = " >= ";
                    break;
                case eSQLStatement.GT:
                    Statement = " > ";
                    break;
                case eSQLStatement.LIKE:
                    Statement = " LIKE ";
                    break;
                case eSQLStatement.BTW:
                    Statement = " BETWEEN ";
                    break;
            }
            // Because only the runtime type counts here, a value read by FromString is always a
            // string and is quoted, e.g. "Age >= 18" renders (Age >= '18').
            switch (_PropertyValue1.GetType().Name)
            {
                case "Byte":
                case "Int16":
                case "Int32":
                case "Int64":
                case "Decimal":
                    sql = string.Format(_Statement == eSQLStatement.BTW ? "({0}{1}{2} AND {3})" : "({0}{1}{2})", _PropertyName, Statement, _PropertyValue1, _PropertyValue2);
                    break;
                case "Boolean":
                    sql = string.Format("({0}{1}{2})", _PropertyName, Statement, ((bool)_PropertyValue1 ? 1 : 0));
                    break;
                case "String":
                    switch (_Statement)
                    {
                        case eSQLStatement.EQ:
                        case eSQLStatement.NE:
                        case eSQLStatement.LE:
                        case eSQLStatement.LT:
                        case eSQLStatement.GE:
                        case eSQLStatement.GT:
                        case eSQLStatement.BTW:
                            sql = string.Format(_Statement == eSQLStatement.BTW ? "({0}{1}'{2}' AND '{3}')" : "({0}{1}'{2}')", _PropertyName, Statement, Convert.ToString(_PropertyValue1).Replace("'", "''"), Convert.ToString(_PropertyValue2).Replace("'", "''"));
                            break;
                        case eSQLStatement.LIKE:
                            sql = string.Format("({0}{1}'%{2}%')", _PropertyName, Statement, Convert.ToString(_PropertyValue1).Replace("'", "''"));
                            break;
                    }
                    break;
                case "DateTime":
                    switch (_Statement)
                    {
                        case eSQLStatement.EQ:
                        case eSQLStatement.NE:
                        case eSQLStatement.LE:
                        case eSQLStatement.LT:
                        case eSQLStatement.GE:
                        case eSQLStatement.GT:
                            switch (DBTipo)
                            {
                                case eDBTipo.SQL_SERVER_CE:
                                case eDBTipo.SQL_SERVER:
                                case eDBTipo.SQL_SERVER2012:
                                    sql = string.Format("{0}{1}CONVERT(DATETIME,'{2}',103)", _PropertyName, Statement, string.Format("{0:dd/MM/yyyy}", _PropertyValue1));
                                    break;
                                case eDBTipo.MS_ACCESS:
                                    sql = string.Format("{0}{1}#{2}#", _PropertyName, Statement, string.Format("{0:MM/dd/yyyy}", _PropertyValue1));
                                    break;
                            }
                            break;
                        case eSQLStatement.BTW:
                            switch (DBTipo)
                            {
                                case eDBTipo.SQL_SERVER_CE:
                                case eDBTipo.SQL_SERVER:
                                case eDBTipo.SQL_SERVER2012:
                                    sql = string.Format("{0}{1}CONVERT(DATETIME,'{2}',103) AND CONVERT(DATETIME,'{3}',103)", _PropertyName, Statement, string.Format("{0:dd/MM/yyyy}", _PropertyValue1), string.Format("{0:dd/MM/yyyy}", _PropertyValue2));
                                    break;
                                case eDBTipo.MS_ACCESS:
                                    sql = string.Format("{0}{1}#{2}# AND #{3}#", _PropertyName, Statement, string.Format("{0:MM/dd/yyyy}", _PropertyValue1), string.Format("{0:MM/dd/yyyy}", _PropertyValue2));
                                    break;
                            }
                            break;
                    }
                    break;
                case "DBNull":
                    sql = string.Format("({0} IS {1}NULL)", _PropertyName, (_Statement.Equals(eSQLStatement.EQ) ? "" : "NOT "));
                    break;
            }
            return sql;
        }

        /// <summary>
        /// Adds this expression's parameters to cmd and keeps them in _p1 and _p2 so that
        /// getParamSQLString, called afterwards on the same instance, can name them. Nothing is
        /// added for a DBNull value, matching the IS NULL text that getParamSQLString emits for it.
        /// </summary>
        internal void createSQLParameters(EPSSQLMapper Mapper, IDbCommand cmd)
        {
            if (this._PropertyValue1 != DBNull.Value)
            {
                // The base name is the mapper's column alias, or the property name without a
                // mapper.
                string parameterName = Mapper != null ? Mapper.nameAsSQLColumnAlias(_PropertyName) : _PropertyName;
                Type fieldType = Mapper != null ? Mapper.Fields.Find(predicateMapperField).Type : _PropertyValue1.GetType();
                _p1 = cmd.CreateParameter();
                _p2 = null;
                // Picks the first free numeric suffix from 1 to 5 so several conditions on one
                // property can share a command: the first EQ on Age takes @Age_1, a second takes
                // @Age_2. For BTW the check looks for the _FROM name, because that is the name
                // that gets added.
                for (int i = 1; i <= 5; i++)
                {
                    if (!cmd.Parameters.Contains(string.Format(this._Statement == eSQLStatement.BTW ? "@{0}_{1}_FROM" : "@{0}_{1}", parameterName, i)))
                    { // não existe
                        parameterName = string.Format("@{0}_{1}", parameterName, i);
                        break;
                    }
                }
                // BTW parameters become @Age_1_FROM and @Age_1_TO; other statements use the bare
                // @Age_1.
                if (this._Statement == eSQLStatement.BTW)
                    _p1.ParameterName = string.Format("{0}_{1}", parameterName, "FROM");
                else
                    _p1.ParameterName = string.Format("{0}", parameterName);
                // The mapper's declared type, or the runtime type without a mapper, sets DbType
                // and, for the integer and boolean types, Size in bytes.
                switch (fieldType.Name)
                {
                    case "Int16":
                        _p1.DbType = DbType.Int16; _p1.Size = 2;
                        break;
                    case "Int32":
                        _p1.DbType = DbType.Int32; _p1.Size = 4;
                        break;
                    case "Int64":
                        _p1.DbType = DbType.Int64; _p1.Size = 8;
                        break;
                    case "Decimal":
                        _p1.DbType = DbType.Decimal;
                        break;
                    case "Boolean":
                        _p1.DbType = DbType.Boolean; _p1.Size = 1;
                        break;
                    case "String":
                        _p1.DbType = DbType.String;
                        break;
                    case "DateTime":
                        _p1.DbType = DbType.DateTime;
                        // The value is round-tripped through its string form and DateTime.Parse,
                        // which turns a text date, such as one from FromString, into a DateTime.
                        // This overwrites _PropertyValue1, so a later render sees the parsed
                        // value.
                        _PropertyValue1 = DateTime.Parse(_PropertyValue1.ToString());
                        break;
                }
                _p1.Value = _PropertyValue1;
                cmd.Parameters.Add(_p1);
                // The upper bound reuses the first parameter's DbType and Size but is assigned as
                // stored, without the DateTime parsing applied to the lower bound.
                if (_Statement == eSQLStatement.BTW)
                {
                    _p2 = cmd.CreateParameter();
                    _p2.ParameterName = string.Format("{0}_{1}", parameterName, "TO");
                    _p2.DbType = _p1.DbType;
                    _p2.Size = _p1.Size;
                    _p2.Value = this._PropertyValue2;
                    cmd.Parameters.Add(_p2);
                }
            }
        }

        /// <summary>
        /// Renders the condition with parameter placeholders instead of values. It reads _p1 and
        /// _p2, so createSQLParameters must already have run on this instance.
        /// </summary>
        internal string getParamSQLString(EPSSQLMapper Mapper, eDBTipo DBTipo)
        {
            string ret = "";
            string Statement = "";
            string Column;
            Type fieldType;

            switch (this._Statement)
            {
                case eSQLStatement.EQ:
                    Statement = " = ";
                    break;
                case eSQLStatement.NE:
                    Statement = " <> ";
                    break;
                case eSQLStatement.LE:
                    Statement = " <= ";
                    break;
                case eSQLStatement.LT:
                    Statement = " < ";
                    break;
                case eSQLStatement.GE:
                    Statement = " >= ";
                    break;
                case eSQLStatement.GT:
                    Statement = " > ";
                    break;
                case eSQLStatement.LIKE:
                    Statement = " LIKE ";
                    break;
                case eSQLStatement.BTW:
                    Statement = " BETWEEN ";
                    break;
            }
            Column = Mapper != null ? Mapper.nameAsSQLColumn(_PropertyName) : _PropertyName;
            fieldType = Mapper != null ? Mapper.Fields.Find(predicateMapperField).Type : _PropertyValue1.GetType();
            // Types outside the names listed below, Byte among them, leave ret empty; a DBNull
            // value takes the else branch and needs no parameter.
            if (this._PropertyValue1 != DBNull.Value)
            {
                switch (fieldType.Name)
                {
                    case "Int16":
                    case "Int32":
                    case "Int64":
                    case "Decimal":
                    case "DateTime":
                        switch (_Statement)
                        {
                            case eSQLStatement.EQ:
                            case eSQLStatement.NE:
                            case eSQLStatement.LE:
                            case eSQLStatement.LT:
                            case eSQLStatement.GE:
                            case eSQLStatement.GT:
                                // Without a mapper, GE on Age gives (Age >= @Age_1) and BTW gives
                                // (Age BETWEEN @Age_1_FROM AND @Age_1_TO).
                                ret = string.Format("({0}{1}{2})", Column, Statement, _p1.ParameterName);
                                break;
                            case eSQLStatement.BTW:
                                ret = string.Format("({0}{1}{2} AND {3})", Column, Statement, _p1.ParameterName, _p2.ParameterName);
                                break;
                        }
                        break;
                    case "Boolean":
                        ret = string.Format("({0}{1}{2})", Column, Statement, _p1.ParameterName);
                        break;
                    case "String":
                        switch (_Statement)
                        {
                            case eSQLStatement.EQ:
                            case eSQLStatement.NE:
                            case eSQLStatement.LE:
                            case eSQLStatement.LT:
                            case eSQLStatement.GE:
                            case eSQLStatement.GT:
                                ret = string.Format("({0}{1}{2})", Column, Statement, _p1.ParameterName);
                                break;
                            case eSQLStatement.BTW:
                                ret = string.Format("({0}{1}{2} AND {3})", Column, Statement, _p1.ParameterName, _p2.ParameterName);
                                break;
                            case eSQLStatement.LIKE:
                                // The % wildcards are joined around the parameter in SQL rather
                                // than stored in its value: SQLite concatenates with ||, giving
                                // (Nome LIKE '%'||@Nome_1||'%'), and every other kind uses +.
                                ret = string.Format(DBTipo == eDBTipo.SQLITE ? "({0}{1}'%'||{2}||'%')" : "({0}{1}'%'+{2}+'%')", Column, Statement, _p1.ParameterName);
                                break;
                        }
                        break;
                }
            }
            else
                ret = string.Format("({0} IS {1}NULL)", Column, (_Statement.Equals(eSQLStatement.EQ) ? string.Empty : "NOT "));
            return ret;
        }
    }
}
