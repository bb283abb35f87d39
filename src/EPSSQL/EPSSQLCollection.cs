/*
 * Holds a list of entities and mirrors it as a DataTable in both directions. Writes through the
 * IList members raise a change flag. Reading Table then rebuilds the table from the mapper's field
 * list, copies each entity's row values into it and lowers the flag. Assigning Table does the
 * reverse: it creates one entity of the configured type per row and attaches that row to it. The
 * mapper comes from a throwaway instance of the entity type or, when no type is given, from the
 * first entity in the list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace ZALVATIA.Data.EPSSQL
{
    public class EPSSQLCollection : IList<EPSSQLEntity>
    {
        private List<EPSSQLEntity> _lDomain;
        /// <summary>
        /// Raised by Insert, RemoveAt, the indexer set, Add, Clear and Remove, including a Remove
        /// of an item that is not present. It is lowered only after a rebuild in the Table getter
        /// or by the Table setter.
        /// </summary>
        private bool _bDomainListChanged;
        private Type _tmpType;
        private DataTable _dt;
        private EPSSQLMapper _Mapper;
        private Type _TypeOfEntity;


        #region Proprietà

        public int? PageNumber { get; set; }

        public int? PageSize { get; set; }

        public int? TotalRows { get; set; }

        #endregion Proprietà

        #region Costruttori Distruttori
        public EPSSQLCollection()
        {
            _lDomain = new List<EPSSQLEntity>();
        }

        /// <summary>
        /// The type must have a public parameterless constructor and derive from EPSSQLEntity, or
        /// CreateInstance or the cast throws. The instance exists only so its mapper can be read
        /// once it is constructed, and that one mapper object is used from then on.
        /// </summary>
        public EPSSQLCollection(Type TypeOfEntity)
        {
            _lDomain = new List<EPSSQLEntity>();

            _TypeOfEntity = TypeOfEntity;
            EPSSQLEntity EPSSQLEntity = (EPSSQLEntity)Activator.CreateInstance(_TypeOfEntity);

            _Mapper = EPSSQLEntity.Mapper;

            EPSSQLEntity = null;



        }
        
        #endregion Costruttori Distruttori

        /// <summary>
        /// Unlike Add, this leaves the change flag as it is, so a Table read after only these calls
        /// returns the earlier table.
        /// </summary>
        internal void AddDomainEntity(EPSSQLEntity item)
        {
            _lDomain.Add(item);
        }

        #region Cerca in liste di mapper la tavola passata
        /// <summary>
        /// Matches on the simple type name only, so two types with the same name in different
        /// namespaces both match.
        /// </summary>
        private bool predicateMapper(EPSSQLEntity DomainEntity)
        {
            if (DomainEntity.GetType().Name == _tmpType.Name)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// The type reaches the predicate through _tmpType, which each call overwrites. When no
        /// entity matches, Find returns null and reading Mapper throws NullReferenceException.
        /// </summary>
        internal EPSSQLMapper getMapper(Type EPSSQLCollectionEntityType)
        {
            _tmpType = EPSSQLCollectionEntityType;

            return _lDomain.Find(predicateMapper).Mapper;
        }
        #endregion Cerca in liste di mapper la tavola passata

        public DataTable Table
        {
            get 
            {


                // With no change since the last build, the previous table is returned as is, which
                // may be null. A collection made without a type takes the mapper of its first entity.
                if (_bDomainListChanged && (_Mapper != null || _lDomain.Count > 0))
                {
                    _Mapper = _Mapper ?? _lDomain[0].Mapper;
                    _dt = new DataTable();

                    _dt.TableName = _Mapper.TableSelect;

                    foreach (EPSSQLMapperField MapperField in _Mapper.Fields)
                    {
                        _dt.Columns.Add(MapperField.SQLColumnAlias, MapperField.Type);
                    }

                    foreach (EPSSQLEntity DomainEntity in _lDomain)
                    {
                        // Values are copied by position, so each entity row must line up with the
                        // mapper fields in count and order. The entity keeps its own row
                        // untouched.
                        DataRow dr = _dt.NewRow();
                        dr.ItemArray = DomainEntity.Row.ItemArray;
                        _dt.Rows.Add(dr);
                    }
                    
                    _bDomainListChanged = false;
                }

                return _dt; 
            }
            set 
            {
                _dt = value;

                // The flag that Clear sets is reset below, so the getter hands back this same table
                // object until the list is changed again.
                this.Clear();

                // This needs the type from the typed constructor; after the parameterless one
                // _TypeOfEntity is null and CreateInstance throws. Each row is attached as it is,
                // not copied, so a write through an entity changes the assigned table.
                foreach (DataRow dr in _dt.Rows)
                {
                    EPSSQLEntity DomainEntity = (EPSSQLEntity)Activator.CreateInstance(_TypeOfEntity);
                    DomainEntity.Row = dr;
                    _lDomain.Add(DomainEntity);
                    DomainEntity = null;
                }
                
                _bDomainListChanged = false;
            }
        }

        /// <summary>
        /// Reads the mapper directly, so on a collection built without a type this throws until a
        /// Table read has taken the first entity's mapper.
        /// </summary>
        public string getSQLColumnAlias(int FieldIndex)
        {
            return _Mapper.Fields[FieldIndex].SQLColumnAlias;
        }

        #region IList<>
        public int IndexOf(EPSSQLEntity item)
        {
            return _lDomain.IndexOf(item);
        }

        public void Insert(int index, EPSSQLEntity item)
        {
            _lDomain.Insert(index, item);
            _bDomainListChanged = true;
        }

        public void RemoveAt(int index)
        {
            // The flag is raised before the removal, so even an out-of-range index that throws
            // forces the next Table read to rebuild.
            _bDomainListChanged = true;
            _lDomain.RemoveAt(index);
        }

        public EPSSQLEntity this[int index]
        {
            get
            {
                return _lDomain[index];
            }
            set
            {
                _lDomain[index] = value;
                _bDomainListChanged = true;
            }
        }

        public void Add(EPSSQLEntity item)
        {
            _lDomain.Add(item);
            _bDomainListChanged = true;
        }

        public void Clear()
        {
            _lDomain.Clear();
            _bDomainListChanged = true;
        }

        public bool Contains(EPSSQLEntity item)
        {
            return _lDomain.Contains(item);
        }

        public void CopyTo(EPSSQLEntity[] array, int arrayIndex)
        {
            _lDomain.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get
            {
                return _lDomain.Count;
            }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(EPSSQLEntity item)
        {
            _bDomainListChanged = true;
            return _lDomain.Remove(item);
        }

        public IEnumerator<EPSSQLEntity> GetEnumerator()
        {
            return _lDomain.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _lDomain.GetEnumerator();
        }
        #endregion IList<>

        /// <summary>
        /// Returns one alias-to-text dictionary per entity, in list order, boxed in an object
        /// array.
        /// </summary>
        public object[] getValues()
        {


            System.Collections.ArrayList l = new System.Collections.ArrayList();



            foreach (EPSSQLEntity v in _lDomain)
            {
                l.Add(v.getValues());
            }


            return l.ToArray();
        }
    }
}
