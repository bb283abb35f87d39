/*
 * Three result kinds, valued 0 to 2: none, scalar, dataset.
 */
namespace ZALVATIA.Data.EPSSQL
{
    public enum eDBTipoRisultato
    {
        NONE = 0,
        SCALARE = 1,
        DATASET = 2
    }
}
