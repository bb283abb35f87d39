/*
 * Describes the table behind one entity: its name, an optional separate name for selects, the
 * ordered field list and an optional ID field. Fields compute their column names from this mapper.
 * Lookups by alias return either the qualified column for SQL text or the prefixed alias used as a
 * DataRow column name. Clone produces a mapper with a copy of every field.
 */
using System.Collections.Generic;

namespace ZALVATIA.Data.EPSSQL
{
    internal class EPSSQLMapper
    {
        private string _TableSelect;
        private string _Table = "";
        private EPSSQLMapperField _IDMapperField;
        private List<EPSSQLMapperField> _lMapperFields;

        private string _tmpMapperFieldAlias = "";

        #region Costruttori Distruttori
        public EPSSQLMapper()
        {
            _lMapperFields = new List<EPSSQLMapperField>();
        }

        /// <summary>
        /// Afterwards Fields returns null, so any lookup on this mapper throws.
        /// </summary>
        public void Dispose()
        {
            _IDMapperField = null;

            _lMapperFields.Clear();
            _lMapperFields = null;
        }
        #endregion Costruttori Distruttori

        public string Table
        {
            get { return _Table; }
            set { _Table = value; }
        }

        /// <summary>
        /// Only null falls back to Table; an empty string set on purpose is returned as it is.
        /// </summary>
        public string TableSelect
        {
            get 
            {
                if (_TableSelect == null)
                {
                    return _Table;                        
                }
                else
                {
                    return _TableSelect;
                }
            }
            set { _TableSelect = value; }
        }

        /// <summary>
        /// Set by the entity's defineFieldID to a field taken from Fields, so the ID branch of the
        /// lookups below finds the same field the loop would.
        /// </summary>
        public EPSSQLMapperField ID
        {
            get { return _IDMapperField; }
            set { _IDMapperField = value; }
        }

        public List<EPSSQLMapperField> Fields
        {
            get { return _lMapperFields; }
        }

        /// <summary>
        /// Returns an empty string when no field has that alias; indexing a DataRow with it throws,
        /// which the entity's string indexer swallows on a get.
        /// </summary>
        public string nameAsSQLColumnAlias(string FieldName)
        {
            // An ID whose alias matches wins; otherwise the first field with the alias is used.
            string sSQLColumn = "";

            if (_IDMapperField != null) 
            {
                if (_IDMapperField.Alias == FieldName)
                {
                    sSQLColumn = _IDMapperField.SQLColumnAlias;
                }
                else
                {
                    foreach (EPSSQLMapperField MapperField in _lMapperFields)
                    {
                        if (MapperField.Alias == FieldName)
                        {
                            sSQLColumn = MapperField.SQLColumnAlias;
                            break;
                        }
                    }
                }
            }
            else
            {
                foreach (EPSSQLMapperField MapperField in _lMapperFields)
                {
                    if (MapperField.Alias == FieldName)
                    {
                        sSQLColumn = MapperField.SQLColumnAlias;
                        break;
                    }
                }
            }

            return sSQLColumn;
        }

        /// <summary>
        /// Uses the same lookup as nameAsSQLColumnAlias but returns the table-qualified form, for
        /// example T.C rather than T_C. An unknown alias gives an empty string.
        /// </summary>
        public string nameAsSQLColumn(string FieldName)
        {
            string sSQLColumn = "";

            if (_IDMapperField != null)
            {
                if (_IDMapperField.Alias == FieldName)
                {
                    sSQLColumn = _IDMapperField.SQLColumn;
                }
                else
                {
                    foreach (EPSSQLMapperField MapperField in _lMapperFields)
                    {
                        if (MapperField.Alias == FieldName)
                        {
                            sSQLColumn = MapperField.SQLColumn;
                            break;
                        }
                    }
                }
            }
            else
            {
                foreach (EPSSQLMapperField MapperField in _lMapperFields)
                {
                    if (MapperField.Alias == FieldName)
                    {
                        sSQLColumn = MapperField.SQLColumn;
                        break;
                    }
                }
            }

            return sSQLColumn;
        }

        public EPSSQLMapper Clone()
        {
            // MemberwiseClone shares the field list, so the list is replaced. ID still points at
            // the original field, not its copy. Each copied field still refers to this mapper, so
            // its column names follow this mapper's TableSelect.
            EPSSQLMapper newMapper = (EPSSQLMapper)this.MemberwiseClone();
            newMapper._lMapperFields = new List<EPSSQLMapperField>();

            foreach (EPSSQLMapperField f in _lMapperFields)
            {
                newMapper._lMapperFields.Add(f.Clone());
            }

            return newMapper;
        }

        #region Cerca in lista di campi la tavola passata
        private bool predicateMapperField(EPSSQLMapperField Field)
        {
            if (Field.Alias == _tmpMapperFieldAlias)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// The alias reaches the predicate through _tmpMapperFieldAlias, which each call
        /// overwrites.
        /// </summary>
        public bool findField(string MapperFieldAlias)
        {
            _tmpMapperFieldAlias = MapperFieldAlias;
            return (_lMapperFields.Find(this.predicateMapperField) != null);
        }
        #endregion Cerca in lista di campi la tavola passata
    }

}
