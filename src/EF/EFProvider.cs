/*
 * Generic Entity Framework data access for one entity type T: loads by key, by lambda or Dynamic
 * LINQ string filters, with string orders and paging, and saves or deletes entities and lists.
 * Derived classes assign Ctx and Set; the Ctx setter turns off automatic change detection, so
 * writes rely on entry states that save and delete set explicitly. Key names come from EF metadata
 * and key values are read by reflection, which lets save tell a new row from an existing one.
 * Logical entities get timestamps, and deleting them sets a flag instead of removing the row.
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
    public abstract class EFProvider<T> where T : EFEntity
    {
        private DbContext _ctx;
        protected DbContext Ctx
        {
            get
            {
                return _ctx;
            }
            set
            {
                _ctx = value;
                // With automatic detection off, SaveChanges does not pick up property edits on
                // tracked entities by itself; save and delete set Added, Modified or Deleted
                // explicitly instead.
                _ctx.Configuration.AutoDetectChangesEnabled = false;
            }
        }
        /// <summary>
        /// Set is assigned separately from Ctx; the load methods read through Set, while state
        /// changes and key metadata go through Ctx.
        /// </summary>
        public DbSet<T> Set { get; set; }
        public virtual IList<T> load()
        {
            return Set.ToList();
        }
        public virtual T load(int ID)
        {
            // The result is detached, so the caller gets an untracked copy and later edits to it
            // are not written unless it is passed to save.
            T Entity = Set.Find(ID);
            if (Entity != null)
            {
                Ctx.Entry(Entity).State = EntityState.Detached;
            }
            return Entity;
        }
        public virtual T load(IDictionary<string, object> keyvalues)
        {
            // Values are passed to Find in the order the dictionary enumerates them, which must
            // follow the order of the entity's key properties; getKeyValues fills the dictionary
            // in that order.
            IList<object> keys = new List<object>();
            foreach (string s in keyvalues.Keys)
            {
                keys.Add(keyvalues[s]);
            }
            T Entity = Set.Find(keys.ToArray());
            if (Entity != null)
            {
                Ctx.Entry(Entity).State = EntityState.Detached;
            }
            return Entity;
        }
        [Obsolete("Use new getExpressionsList()")]
        public IList<Expression<Func<T, bool>>> getWhereList()
        {
            IList<Expression<Func<T, bool>>> whereList = new List<Expression<Func<T, bool>>>();
            return whereList;
        }
        /// <summary>
        /// Like the other get...List helpers here, returns a new empty list that callers fill and
        /// pass to load; each call gives a separate list.
        /// </summary>
        public IList<Expression<Func<T, bool>>> getExpressionsList()
        {
            IList<Expression<Func<T, bool>>> whereList = new List<Expression<Func<T, bool>>>();
            return whereList;
        }
        public IList<EPSSQLExpression> getZALVATIAExpressionsList()
        {
            IList<EPSSQLExpression> whereList = new List<EPSSQLExpression>();
            return whereList;
        }
        public IList<string> getOrdersList()
        {
            IList<string> ordersList = new List<string>();
            return ordersList;
        }
        public IList<EPSSQLOrder> getZALVATIAOrdersList()
        {
            IList<EPSSQLOrder> ordersList = new List<EPSSQLOrder>();
            return ordersList;
        }
        /// <summary>
        /// Unlike load(int), the entity found here stays tracked by the context.
        /// </summary>
        public virtual T loadSingle(int ID)
        {
            return Set.Find(ID);
        }
        public virtual T loadSingle(string ID)
        {
            return Set.Find(ID);
        }
        /// <summary>
        /// Each expression adds its own Where, so all of them must hold; a null list loads every
        /// row.
        /// </summary>
        public virtual IList<T> load(IList<Expression<Func<T, bool>>> where)
        {
            IQueryable<T> q = Set.AsQueryable<T>();
            q = applyWhere(q, where);
            return q.ToList();
        }
        public virtual T loadSingle(IList<Expression<Func<T, bool>>> where)
        {
            IQueryable<T> q = Set.AsQueryable<T>();
            q = applyWhere(q, where);
            return q.FirstOrDefault();
        }
        /// <summary>
        /// Filters are Dynamic LINQ predicate strings, parsed at run time against the properties of
        /// T.
        /// </summary>
        public virtual IList<T> load(IList<string> where)
        {
            IQueryable<T> q = Set.AsQueryable<T>();
            q = applyWhere(q, where);
            return q.ToList<T>();
        }
        /// <summary>
        /// Filters are applied before the orders; a null or empty orders list leaves the query
        /// unsorted.
        /// </summary>
        public virtual IList<T> load(IList<Expression<Func<T, bool>>> where, IList<string> orders)
        {
            IQueryable<T> q = Set.AsQueryable<T>();
            q = applyWhere(q, where);
            q = ApplyOrdersQueryable(q, orders);
            return q.ToList<T>();
        }
        public virtual IList<T> load(IList<string> where, IList<string> orders)
        {
            IQueryable<T> q = Set.AsQueryable<T>();
            q = applyWhere(q, where);
            q = ApplyOrdersQueryable(q, orders);
            return q.ToList<T>();
        }
        /// <summary>
        /// Total is counted on the filtered query without Skip and Take, in a second query; e.g. 45
        /// matching rows with Skip 40 and Take 20 give 5 rows and Total 45.
        /// </summary>
        public virtual EFPagedResult<T> load(IList<Expression<Func<T, bool>>> where, IList<string> orders, int Skip, int Take)
        {
            IQueryable<T> q = Set.AsQueryable<T>();
            q = applyWhere(q, where);
            // Without orders the page is sorted by the key, since Skip needs a sorted query.
            q = ApplyOrdersQueryable(q, orders != null && orders.Count > 0 ? orders : getKeyNames(typeof(T)));
            IList<T> rows = q.Skip(Skip).Take(Take).ToList<T>();
            int tot = q.Count();
            return new EFPagedResult<T>(rows, tot);
        }
        /// <summary>
        /// Same paging and key-order fallback as the overload above, with Dynamic LINQ string
        /// filters.
        /// </summary>
        public virtual EFPagedResult<T> load(IList<string> @where, IList<string> orders, int Skip, int Take)
        {
            IQueryable<T> q = Set.AsQueryable<T>();
            q = applyWhere(q, where);
            q = ApplyOrdersQueryable(q, orders != null && orders.Count > 0 ? orders : getKeyNames(typeof(T)));
            IList<T> rows = q.Skip(Skip).Take(Take).ToList<T>();
            int tot = q.Count();
            return new EFPagedResult<T>(rows, tot);
        }
        /// <summary>
        /// A null list returns the query unchanged; each expression adds a Where, so they combine
        /// as AND.
        /// </summary>
        private IQueryable<T> applyWhere(IQueryable<T> q, IList<Expression<Func<T, bool>>> where)
        {
            if (where != null)
            {
                foreach (Expression<Func<T, bool>> ex in where)
                {
                    q = q.Where(ex);
                }
            }
            return q;
        }
        private IQueryable<T> applyWhere(IQueryable<T> q, IList<string> where)
        {
            if (where != null)
            {
                foreach (string ex in where)
                {
                    q = q.Where(ex);
                }
            }
            return q;
        }
        /// <summary>
        /// Each order is "Property" or "Property direction", split on a space. One word, or a
        /// second word of ASC or ASCENDING in any case, keeps the text as given; any other second
        /// word gives "Property desc". E.g. ["Name", "Date DESC", "Code asc"] becomes "Name,Date
        /// desc,Code asc".
        /// </summary>
        public IQueryable<T> ApplyOrdersQueryable(IQueryable<T> q, IList<string> orders)
        {
            //Inizializzo l'oggetto string builder che farà da stringa di order by.
            StringBuilder queryString = new StringBuilder();
            if (orders != null && orders.Count > 0)
            {
                //Separatore delle colonne da ordinare.
                string strsep = string.Empty;
                foreach (string od in orders)
                {
                    string[] s = od.Split(' ');
                    if (s.Count().Equals(1) || s[1].ToUpper().Equals("ASC") || s[1].ToUpper().Equals("ASCENDING"))
                    {
                        queryString.Append(strsep).Append(od);
                    }
                    else
                    {
                        queryString.Append(strsep).Append(string.Format("{0} desc", s[0]));
                    }
                    strsep = ",";
                }
                // All columns go into one Dynamic LINQ OrderBy call, so the first entry is the
                // primary sort and later entries break ties.
                q = q.OrderBy(queryString.ToString());
            }

            return q;
        }
        /// <summary>
        /// Same order parsing as ApplyOrdersQueryable, applied to a sequence; being static, it
        /// needs no provider instance.
        /// </summary>
        public static IEnumerable<T> ApplyOrdersGenericEnumerable(IEnumerable<T> q, IList<string> orders)
        {
            //Inizializzo l'oggetto string builder che farà da stringa di order by.
            StringBuilder queryString = new StringBuilder();
            if (orders != null && orders.Count > 0)
            {
                //Separatore delle colonne da ordinare.
                string strsep = string.Empty;
                foreach (string od in orders)
                {
                    string[] s = od.Split(' ');
                    if ( s.Count().Equals(1) || s[1].ToUpper().Equals("ASC") || s[1].ToUpper().Equals("ASCENDING"))
                    {
                        queryString.Append(strsep).Append(od);
                    }
                    else
                    {
                        queryString.Append(strsep).Append(string.Format("{0} desc", s[0]));
                    }
                    strsep = ",";
                }
                q = q.OrderBy(queryString.ToString());
            }

            return q;
        }
        public virtual T reload(T entity)
        {
            // Reload overwrites the entity's property values with the current database values, and
            // the same instance is returned.
            _ctx.Entry(entity).Reload();
            return entity;
        }
        /// <summary>
        /// The query runs once through ToList and each entity is reloaded; the result is an
        /// in-memory queryable, so further operators run in memory, not in the database.
        /// </summary>
        public virtual IQueryable<T> reload(IQueryable<T> q)
        {
            IList<T> r = new List<T>();
            foreach (T entity in q.ToList())
            {
                r.Add(reload(entity));
            }
            return r.AsQueryable();
        }
        public virtual IQueryable<T> getQueryable()
        {
            return Set.AsQueryable();
        }
        public virtual bool save(T entity)
        {
            // Saves and commits in one call.
            return save(entity, true);
        }
        /// <summary>
        /// An existing row is found by key, looked up only where the keys are defined. For a new
        /// row, logical entities get the insert date and the update date set to the same moment. For
        /// an existing row, the stored copy is detached and the incoming entity is attached as
        /// Modified, so every column is written.
        /// </summary>
        private bool save(T entity, bool savechanges)
        {
            //Recupero le chiavi del record
            T storedEntity = this.areKeysDefined(entity) ? this.load(this.getKeyValues(entity)) : null;
            // Null here when a key is null or an int key is 0, or when no stored row has that key;
            // both cases insert.
            if (storedEntity == null)
            {
                // The entity stays tracked as Added until SaveChanges, which for a list runs once
                // after the loop in save(IList<T>).
                Set.Add(entity);
                //Se è una entit logica, valorizzo anche DBDATEINS e DBDATEUPD
                if (entity is EFEntityLogical)
                {
                    (entity as EFEntityLogical).DBDATEINS = DateTime.Now;
                    (entity as EFEntityLogical).DBDATEUPD = (entity as EFEntityLogical).DBDATEINS;
                }
            }
            else
            {
                IEFEntityLogical logicalEntity = entity as IEFEntityLogical;
                if (logicalEntity != null)
                {
                    // The incoming entity takes values from the stored copy through
                    // CopyLogicalProperties before its update time is set, so the stored copy must
                    // be loaded first.
                    logicalEntity.CopyLogicalProperties(storedEntity);
                    logicalEntity.DBDATEUPD = DateTime.Now;
                }
                // The stored copy is kept out of tracking so the incoming instance with the same
                // key can be attached; Add followed by Modified makes SaveChanges write an UPDATE
                // of every column instead of an INSERT.
                Ctx.Entry(storedEntity).State = EntityState.Detached;
                Set.Add(entity);
                Ctx.Entry(entity).State = EntityState.Modified;
            }
            if (savechanges)
            {
                Ctx.SaveChanges();
            }
            // Returns true whenever it returns; failures surface as exceptions from SaveChanges.
            return true;
        }
        public virtual bool save(IList<T> entities)
        {
            // Each entity is staged without committing, so the whole list goes through a single
            // SaveChanges call; an empty list still calls it.
            foreach (T entity in entities)
            {
                //salvo senza savechanges
                save(entity, false);
            }
            //salvo i changes dopo il loop.
            Ctx.SaveChanges();
            return true;
        }

        public bool delete(int ID)
        {
            // loadSingle returns null for an unknown ID; the private delete then changes nothing
            // but still calls SaveChanges.
            T entity = this.loadSingle(ID);
            return this.delete(entity, true);
        }
        public bool delete(string Id)
        {
            T entity = this.loadSingle(Id);
            return this.delete(entity, true);
        }
        public bool delete(IList<int> IDs)
        {
            bool esito = true;
            foreach (int intID in IDs)
            {
                T entity = this.loadSingle(intID);
                // The private delete returns true whenever it returns, so esito stays true and
                // unknown IDs are skipped without notice.
                esito &= this.delete(entity, false);
            }
            Ctx.SaveChanges();
            return esito;
        }

        public bool delete(T entity)
        {
            return delete(entity, true);
        }
        private bool delete(T entity, bool savechanges)
        {
            bool esito=true;
            T storedEntity = default(T);
            // A null entity, or one whose type has no key names, loads nothing and leaves the
            // context unchanged; otherwise the stored row is looked up again by the entity's key
            // values.
            if (entity != null && getKeyValues(entity) != null)
            {
                storedEntity = this.load(getKeyValues(entity));
            }
            if (storedEntity != null)
            {
                // Logical entities are soft-deleted: DBDEL and DBDATEDEL are set and the row is
                // updated, while other entities are marked Deleted and removed on SaveChanges. The
                // flags are set on the stored copy, not on the entity passed in.
                IEFEntityLogical logicalEntity = storedEntity as IEFEntityLogical;
                if (logicalEntity != null)
                {
                    logicalEntity.DBDEL = true;
                    logicalEntity.DBDATEDEL = DateTime.Now;
                    Ctx.Entry(storedEntity).State = EntityState.Modified;
                }
                else
                {
                    Ctx.Entry(storedEntity).State = EntityState.Deleted;
                }
            }
            if (savechanges)
            {
                Ctx.SaveChanges();
            }
            return esito;
        }
        public bool delete(IList<T> entities)
        {
            bool esito = true;
            foreach (T entity in entities)
            {
                esito &= this.delete(entity, false);
            }
            Ctx.SaveChanges();
            return esito;
        }
        private string[] getKeyNames(Type entityType)
        {
            var objctx = ((System.Data.Entity.Infrastructure.IObjectContextAdapter)Ctx).ObjectContext;
            var metadataWs = objctx.MetadataWorkspace;
            var objItemCollection = (System.Data.Entity.Core.Metadata.Edm.ObjectItemCollection)(metadataWs.GetItemCollection(System.Data.Entity.Core.Metadata.Edm.DataSpace.OSpace));
            // Key property names come from the EF object-space metadata in the entity type's key
            // order; Single throws unless exactly one mapped entity type has this CLR type.
            var keynames = metadataWs.GetItems<System.Data.Entity.Core.Metadata.Edm.EntityType>(System.Data.Entity.Core.Metadata.Edm.DataSpace.OSpace).Single(e => objItemCollection.GetClrType(e) == entityType).KeyProperties.Select(p => p.Name).ToArray();
            return keynames;
        }
        private IDictionary<string, object> getKeyValues(T entity)
        {
            IDictionary<string, object> keyValues = new Dictionary<string, object>();
            string[] keyNames = this.getKeyNames(typeof(T));
            for(int intK=0;intK< keyNames.Length;intK++)
            {
                string keyName = keyNames[intK];
                // Each key value is read by reflection from the entity's runtime type.
                keyValues.Add(keyName, entity.GetType().GetProperty(keyName).GetValue(entity, null));
            }
            // No key names gives null rather than an empty dictionary; delete checks for that
            // null, while save hands the result straight to load.
            if(keyValues.Count.Equals(0))
            {
                keyValues = null;
            }
            return keyValues;
        }
        private bool areKeysDefined(T entity)
        {
            bool esito = true;
            foreach (object o in this.getKeyValues(entity).Values)
            {
                
                esito = esito && o != null;
                if (esito)
                {
                    // A key counts as defined when it is not null and, if it is a boxed int, not
                    // 0; other types, e.g. a long 0 or an empty string, count as defined. For keys
                    // {A=5, B=0} the result is false, so save inserts.
                    if ((o as int?).HasValue)
                    {
                        esito = esito && !o.Equals(0);
                    }
                }
            }
            return esito;
        }
    }
}
