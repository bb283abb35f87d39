/*
 * An entity is one record held in a single DataRow and described by its own mapper. A subclass
 * registers its table and fields through the protected add methods, may mark one field as ID, and
 * then calls init. init builds a detached row with one column per field, named from the table and
 * the column. Reads and writes go through indexers by alias or by position, and writes mark the
 * mapper field as changed. With init(true), seven audit fields for the deletion flag, users and
 * dates are added; their properties return empty defaults when audit handling is off or the cell
 * is DBNull.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace ZALVATIA.Data.EPSSQL
{
    public class EPSSQLEntity
    {
        private EPSSQLMapper _Mapper;
        private DataRow _dr;
        /// <summary>
        /// Set to true only by init(true). While it is false, the audit properties report false,
        /// empty strings and DateTime.MinValue whatever the row holds.
        /// </summary>
        public bool DLogica { get; set; }

        private string _DBUSER = "";
        /// <summary>
        /// Aliases of the audit fields. When DLogica is false, the string indexer ignores a failed
        /// write to any of them. DBUSER is not in this list and lives only in _DBUSER, not in the
        /// row.
        /// </summary>
        private IList<string> _lRecordProperties = new List<string>() { "DBDEL", 
                                                                        "DBUSERINS", "DBUSERUPD", "DBUSERDEL", 
                                                                        "DBDATEINS", "DBDATEUPD", "DBDATEDEL"};

        #region Costruttore Distruttore
        public EPSSQLEntity()
        {
            _Mapper = new EPSSQLMapper();
        }
        #endregion Costruttore Distruttore

        #region COLONNE SISTEMA
        #region DBDEL
        public bool DBDEL
        {
            get
            {
                if (!DLogica || (this["DBDEL"] == DBNull.Value))
                {
                    return false;
                }
                else
                {
                    return (bool)this["DBDEL"];
                }
            }
            set
            {
                // Goes through the string indexer, so on an entity without audit fields the write
                // is dropped without an error; the same holds for every audit setter below.
                this["DBDEL"] = value;
            }
        }
        #endregion DBDEL
        
        #region DBUSER
        public string DBUSER
        {
            get
            {
                return _DBUSER;
            }
            set
            {
                _DBUSER = value;
            }
        }
        #endregion DBUSER
        
        #region DBUSERINS
        /// <summary>
        /// Follows the same pattern as DBDEL, with an empty string as the default; DBUSERUPD and
        /// DBUSERDEL work alike.
        /// </summary>
        public string DBUSERINS
        {
            get
            {
                if (!DLogica || (this["DBUSERINS"] == DBNull.Value))
                {
                    return "";
                }
                else
                {
                    return (string)this["DBUSERINS"];
                }
            }
            set
            {
                this["DBUSERINS"] = value;
            }
        }
        #endregion DBUSERINS

        #region DBUSERUPD
        public string DBUSERUPD
        {
            get
            {
                if (!DLogica || (this["DBUSERUPD"] == DBNull.Value))
                {
                    return "";
                }
                else
                {
                    return (string)this["DBUSERUPD"];
                }
            }
            set
            {
                this["DBUSERUPD"] = value;
            }
        }
        #endregion DBUSERUPD

        #region DBUSERDEL
        public string DBUSERDEL
        {
            get
            {
                if (!DLogica || (this["DBUSERDEL"] == DBNull.Value))
                {
                    return "";
                }
                else
                {
                    return (string)this["DBUSERDEL"];
                }
            }
            set
            {
                this["DBUSERDEL"] = value;
            }
        }
        #endregion DBUSERDEL

        #region DBDATEINS
        /// <summary>
        /// The cast relies on the string indexer to hand back a DateTime; a cell holding date text
        /// is parsed there before it reaches this point.
        /// </summary>
        public DateTime DBDATEINS
        {
            get
            {
                DateTime dtMin = DateTime.MinValue;

                if (DLogica && !this["DBDATEINS"].Equals(System.DBNull.Value))
                {
                    dtMin = ((DateTime)this["DBDATEINS"]);
                }

                return dtMin;
            }
            set
            {
                // Writes the date as text formatted by the current culture into a column that init
                // declared as DateTime.
                this["DBDATEINS"] = value.ToString();
            }
        }
        #endregion DBDATEINS

        #region DBDATEUPD
        public DateTime DBDATEUPD
        {
            get
            {
                DateTime dtMin = DateTime.MinValue;

                if (DLogica && !this["DBDATEUPD"].Equals(System.DBNull.Value))
                {
                    dtMin = ((DateTime)this["DBDATEUPD"]);
                }

                return dtMin;
            }
            set
            {
                this["DBDATEUPD"] = value.ToString();
            }
        }
        #endregion DBDATEUPD

        #region DBDATEDEL
        public DateTime DBDATEDEL
        {
            get
            {
                DateTime dtMin = DateTime.MinValue;

                if (DLogica && !this["DBDATEDEL"].Equals(System.DBNull.Value))
                {
                    dtMin =((DateTime)this["DBDATEDEL"]);
                }

                return dtMin;
            }
            set
            {
                this["DBDATEDEL"] = value.ToString();
            }
        }
        #endregion DBDATEDEL
        #endregion COLONNE SISTEMA

        /// <summary>
        /// Each entity creates its own mapper in its constructor, so the field Changed flags belong
        /// to one entity instance.
        /// </summary>
        internal EPSSQLMapper Mapper
        {
            get
            {
                return _Mapper;
            }
        }


        /// <summary>
        /// Must run before init, because init names every column from TableSelect at that moment;
        /// for example, table T and column C give the column T_C.
        /// </summary>
        protected void addTable(string Table)
        {
            _Mapper.Table = Table;
        }

        protected void addTableSelect(string Table)
        {
            _Mapper.TableSelect = Table;
        }

        /// <summary>
        /// Dim is a byte count that picks the type by name: 2, 4 and 8 give Int16, Int32 and Int64.
        /// Any other size names no System type, and Type.GetType returns null.
        /// </summary>
        protected void addFieldInt(string Alias, string Column, int Dim, bool Update)
        {
            EPSSQLMapperField MapperField = new EPSSQLMapperField(_Mapper);
            MapperField.Alias = Alias;
            MapperField.Column = Column;
            MapperField.Type = Type.GetType("System.Int" + (Dim * 8));
            MapperField.Update = Update;

            _Mapper.Fields.Add(MapperField);

            MapperField = null;
        }

        protected void addFieldDecimal(string Alias, string Column, bool Update)
        {
            EPSSQLMapperField MapperField = new EPSSQLMapperField(_Mapper);
            MapperField.Alias = Alias;
            MapperField.Column = Column;
            MapperField.Type = typeof(Decimal);
            MapperField.Update = Update;

            _Mapper.Fields.Add(MapperField);

            MapperField = null;
        }

        protected void addFieldBool(string Alias, string Column, bool Update)
        {
            EPSSQLMapperField MapperField = new EPSSQLMapperField(_Mapper);
            MapperField.Alias = Alias;
            MapperField.Column = Column;
            MapperField.Type = typeof(Boolean);
            MapperField.Update = Update;

            _Mapper.Fields.Add(MapperField);

            MapperField = null;
        }

        protected void addFieldDateTime(string Alias, string Column, bool Update)
        {
            EPSSQLMapperField MapperField = new EPSSQLMapperField(_Mapper);
            MapperField.Alias = Alias;
            MapperField.Column = Column;
            MapperField.Type = typeof(System.DateTime);
            MapperField.Update = Update;

            _Mapper.Fields.Add(MapperField);

            MapperField = null;
        }

        protected void addFieldString(string Alias, string Column, 
                                     int? Lung, 
                                     bool Update)
        {
            EPSSQLMapperField MapperField = new EPSSQLMapperField(_Mapper);
            MapperField.Alias = Alias;
            MapperField.Column = Column;
            MapperField.Type = typeof(string);
            MapperField.Update = Update;

            _Mapper.Fields.Add(MapperField);

            MapperField = null;
        }

        /// <summary>
        /// Picks the first field already added with this alias, so it must follow the matching add
        /// call. With no match, ID keeps its previous value.
        /// </summary>
        protected void defineFieldID(string Alias)
        {
            foreach (EPSSQLMapperField SQLField in _Mapper.Fields)
            {
                if (SQLField.Alias == Alias)
                {
                    _Mapper.ID = SQLField;
                    break;
                }
            }
        }

        #region isFieldNull
        /// <summary>
        /// An unknown alias maps to an empty column name, and the DataRow lookup then throws
        /// instead of returning false. A row from init or from Row is needed first.
        /// </summary>
        public bool isFieldDBNull(string FieldName)
        {
            if (_dr[_Mapper.nameAsSQLColumnAlias(FieldName)].Equals(System.DBNull.Value))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool isFieldDBNull(int FieldIndex)
        {
            if (_dr[FieldIndex].Equals(System.DBNull.Value))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        #endregion isFieldNull

        /// <summary>
        /// Audit fields are appended after every field added so far, so their column positions
        /// follow the subclass's fields. The row comes from NewRow and is never added to its table,
        /// so it stays detached.
        /// </summary>
        protected void init(bool manageDLogica)
        {
            if(manageDLogica)
            {
                addFieldBool("DBDEL", "DBDEL", true);

                addFieldString("DBUSERINS", "DBUSERINS", null, true);
                addFieldString("DBUSERUPD", "DBUSERUPD", null, true);
                addFieldString("DBUSERDEL", "DBUSERDEL", null, true);

                addFieldDateTime("DBDATEINS", "DBDATEINS", true);
                addFieldDateTime("DBDATEUPD", "DBDATEUPD", true);
                addFieldDateTime("DBDATEDEL", "DBDATEDEL", true);

                DLogica = manageDLogica;
            }

            DataTable dt = new DataTable();
            foreach (EPSSQLMapperField SQLField in Mapper.Fields)
            {
                dt.Columns.Add(SQLField.SQLColumnAlias, SQLField.Type);
            }

            _dr = dt.NewRow();


            // These names repeat the TableSelect_Column rule of SQLColumnAlias, since each audit
            // field's alias equals its column name.
            if (manageDLogica)
            {
                _dr[_Mapper.TableSelect + "_DBUSERINS"] = DBNull.Value;
                _dr[_Mapper.TableSelect + "_DBUSERUPD"] = DBNull.Value;
                _dr[_Mapper.TableSelect + "_DBUSERDEL"] = DBNull.Value;

                _dr[_Mapper.TableSelect + "_DBDATEINS"] = DBNull.Value;
                _dr[_Mapper.TableSelect + "_DBDATEUPD"] = DBNull.Value;
                _dr[_Mapper.TableSelect + "_DBDATEDEL"] = DBNull.Value;
            }

            dt = null;
        }

        /// <summary>
        /// Read or write by field alias; a get swallows every failure, including an unknown alias,
        /// and returns null. A set throws when the value does not fit or the alias is unknown, but
        /// skips an audit field on an entity that does not manage them.
        /// </summary>
        public object this[string FieldName]
        {
            get
            {
                object o = null;
                try
                {
                    // A DateTime field whose cell holds a string is parsed with DateTime.Parse
                    // under the current culture. Other cells, DBNull included, come back as
                    // stored.
                    if (_Mapper.Fields.FirstOrDefault(f => f.Alias.Equals(FieldName)).Type.Equals(typeof(DateTime)))
                    {
                        if (_dr[_Mapper.nameAsSQLColumnAlias(FieldName)].GetType().Equals(typeof(string)))
                        {
                            o = DateTime.Parse((string)_dr[_Mapper.nameAsSQLColumnAlias(FieldName)]);
                        }
                        else
                        {
                            o = _dr[_Mapper.nameAsSQLColumnAlias(FieldName)];
                        }
                    }
                    else
                    {
                        o = _dr[_Mapper.nameAsSQLColumnAlias(FieldName)];
                    }
                }
                catch
                {

                }

                return o;
            }
            set
            {
                try
                {

                    // The cell is written before the Changed flag, so a failed write leaves the
                    // field unmarked. Only the first field with this alias is marked.
                    _dr[_Mapper.nameAsSQLColumnAlias(FieldName)] = value;


                    foreach (EPSSQLMapperField m in Mapper.Fields)
                    {
                        if (m.Alias == FieldName)
                        {
                            m.Changed = true;
                            break;
                        }
                    }
                }
                catch 
                { 
                    if (DLogica || !_lRecordProperties.Contains(FieldName))
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// One index addresses both Fields and the row's columns. They line up for a row built by
        /// init, which adds one column per field in order. Unlike the string indexer, failures here
        /// are not caught.
        /// </summary>
        public object this[int FieldIndex]
        {
            get
            {
                object o = null;

                if (_Mapper.Fields[FieldIndex].Type.Equals(typeof(DateTime)))
                    {
                    if (_dr[FieldIndex].GetType().Equals(typeof(string)))
                    {
                        o = DateTime.Parse((string)_dr[FieldIndex]);
                    }
                    else
                    {
                        o = _dr[FieldIndex];
                    }
                }
                else
                {
                    o = _dr[FieldIndex];
                }


                return o;
            }
            set
            {
                _dr[FieldIndex] = value;
                _Mapper.Fields[FieldIndex].Changed = true;
            }
        }

        #region Row
        /// <summary>
        /// Assigning replaces the row outright. From then on the indexers read that row, resolving
        /// aliases to column names through this entity's mapper.
        /// </summary>
        internal DataRow Row
        {
            get
            {
                return _dr;
            }
            set
            {
                _dr = value;
            }
        }
        #endregion Row

        /// <summary>
        /// Keys are the aliases and values the cell text, and a DBNull cell becomes an empty
        /// string. Two fields with the same alias make Add throw.
        /// </summary>
        public IDictionary<string, string> getValues()
        {
            IDictionary<string, string> l = new Dictionary<string, string>();


            foreach (EPSSQLMapperField ldf in _Mapper.Fields)
            {
                l.Add(ldf.Alias, _dr[ldf.SQLColumnAlias].ToString());
            }

            return l;
        }

    }
}
