/*
 * Database kinds; the EF series provider renders filters for SQL_SERVER2012.
 */
namespace ZALVATIA.Data.EPSSQL
{
    public enum eDBTipo
    {
        SQL_SERVER = 0,
        SQL_SERVER2012 = 1,
        MS_ACCESS = 2,
        MYSQL = 3,
        SQLITE=4,
        SQL_SERVER_CE = 5
    }
}
