namespace ZALVATIA.Data.Shared.EF
{
    /// <summary>
    /// Base of every entity that EFProvider, EFISeriesProvider and EFPagedResult take.
    /// </summary>
    public abstract class EFEntity
    {
    }
}
