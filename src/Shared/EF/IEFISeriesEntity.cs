namespace ZALVATIA.Data.Shared.EF
{
    /// <summary>
    /// An entity read through EFISeriesProvider.LoadFromAS.
    /// </summary>
    public interface IEFISeriesEntity
    {
        /// <summary>
        /// Name of the field that LoadFromAS filters on; empty for no filter.
        /// </summary>
        string SSRK { get; }
    }
}
