/*
 * Data access object over EPSSQL queries: it keeps a database kind, a connection string and a
 * web-mode flag, and offers load (carica), save (salva) and delete (cancella) operations per
 * domain type. It lazily creates one EPSSQLDBAdapter shared by every EPSSQLQuery it hands out.
 * creaDominio builds the collection of domain entities whose mappers name each type's ID field;
 * the single-entity load, both saves and the single delete read those mappers, so creaDominio must
 * run first. Save chooses insert or update by whether the ID field is DB null.
 */
using System;
using System.Collections.Generic;
using System.Web.SessionState;

namespace ZALVATIA.Data.EPSSQL
{
    public class EPSSQLDAO : IRequiresSessionState
    {
        #region "  Constructor  "
        public EPSSQLDAO(eDBTipo ConnTipo, string ConnString, bool WebMode)
        {
            _DBTipo = ConnTipo;
            _ConnString = ConnString;
            _WebMode = WebMode;
            // The adapter is created here through getAdapter, and its testConnessione runs before
            // the constructor returns.
            this.getAdapter().testConnessione();
        }
        #endregion
        #region "  Dati  "
        private eDBTipo _DBTipo;
        private bool _WebMode;
        private EPSSQLCollection _lDomain;
        private EPSSQLDBAdapter _Adapter;
        private string _ConnString = "";
        #endregion
        #region "  Proprietà  "
        #endregion
        #region "  Methods  "
        public void Dispose()
        {
        }
        public void creaDominio(IList<Type> DomainTypeList)
        {
            // Crea la lista di tipi di dominio del DAO
            _lDomain = new EPSSQLCollection();
            // Each type is created with its parameterless constructor and cast to EPSSQLEntity, so
            // every listed type needs such a constructor and must derive from EPSSQLEntity;
            // calling again replaces the previous collection.
            foreach(Type baseType in DomainTypeList)
            {
                EPSSQLEntity EPSSQLEntity = (EPSSQLEntity)Activator.CreateInstance(baseType);
                _lDomain.AddDomainEntity(EPSSQLEntity);
            }
        }
        private EPSSQLDBAdapter creaAdapter()
        {
            return new EPSSQLDBAdapter(this._DBTipo, this._ConnString);
        }
        private EPSSQLDBAdapter getAdapter()
        {
            // Created on first use and reused afterwards, so all queries from this DAO share one
            // adapter.
            if (this._Adapter == null)
            {
                this._Adapter = creaAdapter();
            }
            return this._Adapter;
        }
        public EPSSQLQuery getQuery()
        {
            // A query bound to no domain type.
            return new EPSSQLQuery(null, this.getAdapter(),this._DBTipo, this._WebMode);
        }
        public EPSSQLQuery getQuery(Type DomainEntityType)
        {
            return new EPSSQLQuery(DomainEntityType, this.getAdapter(), this._DBTipo, this._WebMode);
        }
        #region "  Carica  "
        public EPSSQLCollection carica(Type EPSSQLCollectionEntityType, int? PageNumber, int? PageSize)
        {
            EPSSQLQuery q = this.getQuery(EPSSQLCollectionEntityType);
            // select receives false as its first argument here, the position where the full
            // overload passes DLogica.
            EPSSQLCollection l = q.select(false, PageNumber, PageSize);
            return l;
        }
        public EPSSQLEntity carica(Type EPSSQLCollectionEntityType, int ID)
        {
            EPSSQLEntity E = null;
            EPSSQLQuery q = this.getQuery(EPSSQLCollectionEntityType);
            // Filters on the field named by the mapper's ID alias, then selects with true and no
            // paging; the first row found is returned, or null when none match.
            q.addWhere(EPSSQLExpression.EQ(_lDomain.getMapper(EPSSQLCollectionEntityType).ID.Alias, ID));
            EPSSQLCollection l = q.select(true, null, null);
            if (l.Count >= 1)
            {
                E = l[0];
            }
            l = null;
            return E;
        }
        public EPSSQLCollection carica(Type EPSSQLCollectionEntityType, IList<EPSSQLExpression> ExpressionsList, IList<EPSSQLOrder> OrdersList, bool DLogica, int? PageNumber, int? PageSize)
        {
            EPSSQLQuery q = this.getQuery(EPSSQLCollectionEntityType);
            q.addWhere(ExpressionsList);
            q.addOrder(OrdersList);
            EPSSQLCollection l = q.select(DLogica, PageNumber, PageSize);
            return l;
        }
        #endregion
        #region "  Salva  "
        public bool salva(Type EPSSQLCollectionEntityType, EPSSQLEntity Entity)
        {
            Boolean Esito = false;
            EPSSQLQuery q = this.getQuery(EPSSQLCollectionEntityType);
            EPSSQLMapper m = _lDomain.getMapper(EPSSQLCollectionEntityType);
            // A DB-null ID means a new record and goes to insert; any ID value means update.
            if (Entity.isFieldDBNull(m.ID.Alias) == true)
            {
                Esito=q.insert(Entity);
            }
            else
            {
                Esito = q.update(Entity);
            }
            m = null;
            q = null;
            return Esito;
        }
        public Int32 salva(Type EPSSQLCollectionEntityType, EPSSQLCollection List)
        {
            Int32 Esito = 0;
            Int32 EsitoInserted = 0;
            Int32 EsitoUpdated = 0;
            EPSSQLCollection _LInsert = new EPSSQLCollection();
            EPSSQLCollection _LUpdate = new EPSSQLCollection();
            EPSSQLMapper m = _lDomain.getMapper(EPSSQLCollectionEntityType);
            // Entities are split by the same ID test as the single save, then inserted and updated
            // with one query call each; the result is the sum of the two returned counts, e.g. 3
            // plus 2 gives 5.
            foreach (EPSSQLEntity E in List)
            {
                if (E.isFieldDBNull(m.ID.Alias) == true)
                {
                    _LInsert.Add(E);
                }
                else
                {
                    _LUpdate.Add(E);
                }
            }
            m = null;
            EPSSQLQuery q = this.getQuery(EPSSQLCollectionEntityType);
            EsitoInserted = q.insert(_LInsert);
            EsitoUpdated = q.update(_LUpdate);
            _LInsert = null;
            _LUpdate = null;
            Esito = EsitoInserted + EsitoUpdated;
            return Esito;
        }
        #endregion
        #region "  Cancella  "
        public bool cancella(Type EPSSQLCollectionEntityType,EPSSQLEntity Entity)
        {
            EPSSQLMapper m = _lDomain.getMapper(EPSSQLCollectionEntityType);
            EPSSQLQuery q = this.getQuery(EPSSQLCollectionEntityType);
            Boolean Esito = q.delete(Entity);
            return Esito;
        }
        public Int32 cancella(Type EPSSQLCollectionEntityType, EPSSQLCollection List)
        {
            EPSSQLQuery q = this.getQuery(EPSSQLCollectionEntityType);
            // The whole collection is deleted in one query call, and the count it returns is
            // passed back.
            Int32 Esito = q.delete(List);
            return Esito;
        }
        #endregion
        #endregion
    }
}
