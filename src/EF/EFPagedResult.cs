/*
 * Holds one page of rows together with Total, the count of all matching rows before paging, as
 * filled by EFProvider's paged load.
 */
using ZALVATIA.Data.Shared.EF;
using System.Collections.Generic;

namespace ZALVATIA.Data.EF
{
    public class EFPagedResult<T> where T : EFEntity
    {
        public int Total
        {
            get;
            set;
        }

        public IList<T> Rows
        {
            get;
            set;
        }
        public EFPagedResult(IList<T> Rows, int Total)
        {
            this.Total = Total;
            this.Rows = Rows;
        }
    }
}
