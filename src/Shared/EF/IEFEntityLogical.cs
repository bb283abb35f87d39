using System;

namespace ZALVATIA.Data.Shared.EF
{
    /// <summary>
    /// An entity with logical delete: EFProvider.delete sets DBDEL and DBDATEDEL instead of
    /// removing the row.
    /// </summary>
    public interface IEFEntityLogical
    {
        bool DBDEL { get; set; }
        DateTime? DBDATEDEL { get; set; }
        DateTime? DBDATEUPD { get; set; }

        /// <summary>
        /// Copies the logical fields of the stored entity into this one.
        /// </summary>
        void CopyLogicalProperties(EFEntity Stored);
    }
}
