/*
 * Describes one mapped column: its alias, column name, CLR type, update and changed flags, and the
 * owning mapper from which its SQL names are built on every read.
 */
using System;

namespace ZALVATIA.Data.EPSSQL
{
    internal class EPSSQLMapperField
    {
        private EPSSQLMapper _Mapper;
        private string _Alias;
        private string _Column;
        private Type _Type;
        private int _Lung;
        private bool _Update;
        private object _ValueIfNUll;
        private bool _Changed;

        #region Costruttori Distruttori
        public EPSSQLMapperField(EPSSQLMapper Mapper)
        { 
            _Mapper = Mapper;
        }

        public void Dispose()
        {
            _Mapper = null;
        }
        #endregion Costruttori Distruttori

        public string Alias
        {
            get { return _Alias; }
            set { _Alias = value; }
        }

        public string Column
        {
            get { return _Column; }
            set { _Column = value; }
        }

        /// <summary>
        /// Computed on each read from the mapper's current TableSelect: TableSelect T and Column C
        /// give T.C here and T_C from SQLColumnAlias. After Dispose both throw, because the mapper
        /// is null.
        /// </summary>
        public string SQLColumn
        {
            get
            {
                return String.Format("{0}.{1}",_Mapper.TableSelect, _Column);
            }
        }

        public string SQLColumnAlias
        {
            get
            {
                return String.Format("{0}_{1}", _Mapper.TableSelect, _Column);
            }
        }

        public Type Type
        {
            get { return _Type; }
            set { _Type = value; }
        }

        public int Lung
        {
            get { return _Lung; }
            set { _Lung = value; }
        }

        public bool Update
        {
            get { return _Update; }
            set { _Update = value; }
        }

        public bool Changed
        {
            get { return _Changed; }
            set { _Changed = value; }
        }

        /// <summary>
        /// A shallow copy that keeps the same mapper reference and the current Changed value.
        /// </summary>
        public EPSSQLMapperField Clone()
        {
            return (EPSSQLMapperField)this.MemberwiseClone();
        }        
    }


}
