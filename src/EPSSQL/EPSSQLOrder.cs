/*
 * Holds one sort term, a property name plus ASC or DESC, and renders it as "Column ASC" text with
 * no ORDER BY keyword or separator.
 */
namespace ZALVATIA.Data.EPSSQL
{
    public class EPSSQLOrder
    {
        public enum eOrderType { ASC, DESC };
        private string _PropertyName;
        private eOrderType _OrderType;

        public static EPSSQLOrder Order(string PropertyName, eOrderType OrderType)
        {   // Order by PropertyName
            EPSSQLOrder Order = new EPSSQLOrder();
            Order._PropertyName = PropertyName;
            Order._OrderType = OrderType;
            return Order;
        }

        internal string getSQL(EPSSQLMapper Mapper)
        {
            return getSQL(Mapper, false);
        }

        internal string getSQL(EPSSQLMapper Mapper, bool UseAlias)
        {
            // A mapper translates the property to its column name, or to its column alias when
            // UseAlias is true; without a mapper, Order("Nome", DESC) gives "Nome DESC".
            string Field = Mapper != null ? !UseAlias ? Mapper.nameAsSQLColumn(_PropertyName) : Mapper.nameAsSQLColumnAlias(_PropertyName) : _PropertyName;
            return string.Format("{0} {1}", Field, (_OrderType == eOrderType.ASC ? "ASC" : "DESC"));
        }
        internal string getSQL()
        {
            return getSQL(null);
        }
    }
}
