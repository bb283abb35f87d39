using System;

namespace ZALVATIA.Data.Shared.EF
{
    /// <summary>
    /// Base of the entities with logical delete and insert, update and delete dates.
    /// </summary>
    public abstract class EFEntityLogical : EFEntity, IEFEntityLogical
    {
        public bool DBDEL { get; set; }
        public DateTime? DBDATEINS { get; set; }
        public DateTime? DBDATEUPD { get; set; }
        public DateTime? DBDATEDEL { get; set; }

        /// <summary>
        /// Takes the logical fields from the stored row, so that the caller's values do not
        /// overwrite them when the entity is saved.
        /// </summary>
        public void CopyLogicalProperties(EFEntity Stored)
        {
            EFEntityLogical s = (EFEntityLogical)Stored;
            DBDEL = s.DBDEL;
            DBDATEINS = s.DBDATEINS;
            DBDATEUPD = s.DBDATEUPD;
            DBDATEDEL = s.DBDATEDEL;
        }
    }
}
