/*
 * Exercises EPSSQL entities, BO and query objects on a SQLite file made for each test. The
 * constructor creates CLIENTI with the DB audit columns and PRODOTTI without them, seeds three
 * clients and two products, gives both entity types to one DAO, and builds one ClienteBO per type.
 * Sql runs raw statements on its own connection, so tests can change rows behind the BO and check
 * what salva and cancella really wrote.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Xunit;
using ZALVATIA.Data.EPSSQL;

namespace ZALVATIA.Data.Tests
{
    public class Cliente : EPSSQLEntity
    {
        public Cliente()
        {
            // Field names such as "Nome" are what the indexer and filters take; the second
            // argument is the column, which Table shows as CLIENTI_NOME.
            addTable("CLIENTI");
            addFieldInt("ID", "ID", 4, true);
            addFieldString("Nome", "NOME", 50, true);
            addFieldInt("Eta", "ETA", 4, true);
            addFieldString("Note", "NOTE", 50, true);
            defineFieldID("ID");
            // Entities built with true get logical delete in these tests; Prodotto, built with
            // false, is deleted for real and saved without the audit columns.
            init(true);
        }
    }

    public class Prodotto : EPSSQLEntity
    {
        public Prodotto()
        {
            addTable("PRODOTTI");
            addFieldInt("ID", "ID", 4, true);
            addFieldString("Nome", "NOME", 50, true);
            defineFieldID("ID");
            init(false);
        }
    }

    public class ClienteBO : EPSSQLBO
    {
        /// <summary>
        /// The entity type is passed in, so the same BO class serves both Cliente and Prodotto.
        /// </summary>
        public ClienteBO(EPSSQLDAO DAO, Type EntityType)
        {
            _DAO = DAO;
            _EPSSQLCollectionType = EntityType;
        }
    }

    public class EPSSQLTests : IDisposable
    {
        private readonly string _file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        private readonly EPSSQLDAO _dao;
        private readonly ClienteBO _clienti;
        private readonly ClienteBO _prodotti;

        public EPSSQLTests()
        {
            // Anna (30, DBDEL 0), Bruno (45, DBDEL NULL, no note) and Carla (20, DBDEL 1) get IDs
            // 1 to 3; the tests show that a NULL DBDEL counts as not deleted.
            Sql("CREATE TABLE CLIENTI (ID INTEGER PRIMARY KEY AUTOINCREMENT, NOME VARCHAR(50), ETA INTEGER, NOTE VARCHAR(50), DBDEL BOOLEAN, " +
                "DBUSERINS VARCHAR(50), DBUSERUPD VARCHAR(50), DBUSERDEL VARCHAR(50), DBDATEINS DATETIME, DBDATEUPD DATETIME, DBDATEDEL DATETIME);" +
                "CREATE TABLE PRODOTTI (ID INTEGER PRIMARY KEY AUTOINCREMENT, NOME VARCHAR(50));" +
                "INSERT INTO CLIENTI (NOME, ETA, NOTE, DBDEL, DBDATEINS) VALUES ('Anna', 30, 'vip', 0, '2026-01-01 00:00:00'), " +
                "('Bruno', 45, NULL, NULL, '2026-01-02 00:00:00'), ('Carla', 20, 'x', 1, '2026-01-03 00:00:00');" +
                "INSERT INTO PRODOTTI (NOME) VALUES ('Pane'), ('Latte');");
            _dao = new EPSSQLDAO(eDBTipo.SQLITE, "Data Source=" + _file, false);
            _dao.creaDominio(new List<Type> { typeof(Cliente), typeof(Prodotto) });
            _clienti = new ClienteBO(_dao, typeof(Cliente));
            _prodotti = new ClienteBO(_dao, typeof(Prodotto));
        }

        public void Dispose()
        {
            File.Delete(_file);
        }

        private object Sql(string sql)
        {
            using (var conn = new SQLiteConnection("Data Source=" + _file))
            {
                conn.Open();
                // ExecuteScalar gives the first column of the first row; SQLite returns COUNT as a
                // long, hence the L suffix in the asserts.
                return new SQLiteCommand(sql, conn).ExecuteScalar();
            }
        }

        private static string Names(EPSSQLCollection l)
        {
            return string.Join(",", l.Select(e => e["Nome"]));
        }

        private string Filter(params EPSSQLExpression[] Expressions)
        {
            // true includes Carla, so filters are checked against all three rows.
            return Names(_clienti.carica(Expressions, null, true));
        }

        [Fact]
        public void carica_LeavesOutLogicallyDeletedRowsUnlessAsked()
        {
            Assert.Equal("Anna,Bruno", Names(_clienti.carica()));
            Assert.Equal("Anna,Bruno,Carla", Names(_clienti.carica(null, null, true)));
        }

        [Fact]
        public void caricaByID_GivesTheRowOrNull()
        {
            Assert.Equal("Bruno", _clienti.carica(2)["Nome"]);
            Assert.Null(_clienti.carica(99));
        }

        [Fact]
        public void carica_AppliesFiltersAndOrders()
        {
            Assert.Equal("Bruno", Filter(EPSSQLExpression.EQ("Nome", "Bruno")));
            // Eta > 25 keeps Anna and Bruno; BETWEEN includes both ends, so 10 to 40 keeps Anna
            // (30) and Carla (20); DBNull matches only Bruno's missing note; two expressions must
            // both hold.
            Assert.Equal("Anna,Bruno", Filter(EPSSQLExpression.GT("Eta", 25)));
            Assert.Equal("Anna", Filter(EPSSQLExpression.LIKE("Nome", "nn")));
            Assert.Equal("Anna,Carla", Filter(EPSSQLExpression.BTW("Eta", 10, 40)));
            Assert.Equal("Bruno", Filter(EPSSQLExpression.EQ("Note", DBNull.Value)));
            Assert.Equal("Anna", Filter(EPSSQLExpression.GT("Eta", 25), EPSSQLExpression.NE("Note", DBNull.Value)));
            Assert.Equal("Carla,Bruno,Anna", Names(_clienti.carica(null, new[] { EPSSQLOrder.Order("Nome", EPSSQLOrder.eOrderType.DESC) }, true)));
        }

        [Fact]
        public void FromString_TakesEachOperatorWhole()
        {
            // Two-character operators must be read whole: if "<=" were split at "<", Anna at 30
            // would drop out. Spaces around the operator and an unquoted LIKE value are accepted.
            Assert.Equal("Anna", Filter(EPSSQLExpression.FromString("Eta=30")));
            Assert.Equal("Bruno,Carla", Filter(EPSSQLExpression.FromString("Eta<>30")));
            Assert.Equal("Anna,Carla", Filter(EPSSQLExpression.FromString("Eta<=30")));
            Assert.Equal("Carla", Filter(EPSSQLExpression.FromString("Eta<30")));
            Assert.Equal("Anna,Bruno", Filter(EPSSQLExpression.FromString("Eta >= 30")));
            Assert.Equal("Bruno", Filter(EPSSQLExpression.FromString("Eta>30")));
            Assert.Equal("Anna", Filter(EPSSQLExpression.FromString("Nome LIKE nn")));
        }

        [Fact]
        public void salva_InsertsANewEntityAndGivesItsID()
        {
            Cliente c = new Cliente();
            c["Nome"] = "Dario";
            c["Eta"] = 50;
            Assert.True(_clienti.salva(c));
            // Three seeded rows make the new ID 4; salva writes it back into the entity along with
            // DBDATEINS.
            Assert.Equal(4, Convert.ToInt32(c["ID"]));
            Assert.NotEqual(DateTime.MinValue, c.DBDATEINS);
            Assert.Equal("Dario", Sql("SELECT NOME FROM CLIENTI WHERE ID = 4 AND DBDATEINS IS NOT NULL"));
        }

        [Fact]
        public void salva_UpdatesOnlyTheChangedFields()
        {
            EPSSQLEntity anna = _clienti.carica(1);
            anna["Nome"] = "Annalisa";
            // ETA is changed behind the BO; because salva writes only the changed Nome, the row
            // keeps 31 and gains DBDATEUPD.
            Sql("UPDATE CLIENTI SET ETA = 31 WHERE ID = 1");
            Assert.True(_clienti.salva(anna));
            Assert.Equal("Annalisa,31", Sql("SELECT NOME || ',' || ETA FROM CLIENTI WHERE ID = 1 AND DBDATEUPD IS NOT NULL"));
        }

        [Fact]
        public void salvaCollection_GivesInsertedPlusUpdated()
        {
            EPSSQLCollection l = _clienti.carica();
            l[0]["Nome"] = "Annalisa";
            Cliente c = new Cliente();
            c["Nome"] = "Dario";
            l.Add(c);
            // 3 counts the changed Anna, the unchanged Bruno and the new Dario.
            Assert.Equal(3, _clienti.salva(l));
            Assert.Equal("Annalisa,Bruno,Dario", Names(_clienti.carica()));
        }

        [Fact]
        public void Indexer_RefusesAValueThatDoesNotFitButSkipsAuditFieldsOfAPlainEntity()
        {
            Cliente c = new Cliente();
            // The indexer throws for a value of the wrong type and for a field name the entity
            // lacks.
            Assert.ThrowsAny<ArgumentException>(() => c["Eta"] = "trenta");
            Assert.ThrowsAny<ArgumentException>(() => c["Cognome"] = "Rossi");
            Prodotto p = new Prodotto();
            p["Nome"] = "Burro";
            Assert.True(_prodotti.salva(p));
            Assert.Equal(3L, Sql("SELECT COUNT(*) FROM PRODOTTI"));
        }

        [Fact]
        public void cancella_RemovesAPlainRowAndMarksALogicalOne()
        {
            Assert.True(_prodotti.cancella(_prodotti.carica(1)));
            // Prodotto's row is gone and one of two remains; Cliente's row stays, marked with
            // DBDEL 1 and DBDATEDEL, so only Bruno is left to load.
            Assert.Equal(1L, Sql("SELECT COUNT(*) FROM PRODOTTI"));
            Assert.True(_clienti.cancella(_clienti.carica(1)));
            Assert.Equal(1L, Sql("SELECT COUNT(*) FROM CLIENTI WHERE ID = 1 AND DBDEL = 1 AND DBDATEDEL IS NOT NULL"));
            Assert.Equal("Bruno", Names(_clienti.carica()));
        }

        [Fact]
        public void cancellaCollection_DeletesEachEntity()
        {
            // The result is the number of entities deleted.
            Assert.Equal(2, _prodotti.cancella(_prodotti.carica()));
            Assert.Equal(0L, Sql("SELECT COUNT(*) FROM PRODOTTI"));
        }

        [Fact]
        public void executeSQL_AddsExpressionsOrdersAndParameters()
        {
            EPSSQLQuery q = _dao.getQuery();
            q.addWhere(EPSSQLExpression.GT("ETA", 15));
            q.addOrder(EPSSQLOrder.Order("NOME", EPSSQLOrder.eOrderType.DESC));
            q.addParamSQL("@max", DbType.Int32, ParameterDirection.Input, 40);
            // The where and order are applied on top of the given statement: ETA < 40 drops Bruno,
            // ETA > 15 keeps Anna and Carla, and they come back descending by NOME. Filters here
            // name the column ETA, not the field.
            DataTable t = q.executeSQL("SELECT * FROM (SELECT NOME, ETA FROM CLIENTI WHERE ETA < @max)", CommandType.Text, eDBTipoRisultato.DATASET).Tables[0];
            Assert.Equal("Carla,Anna", string.Join(",", t.Rows.Cast<DataRow>().Select(r => r["NOME"])));

            // A new query, so the earlier where and order do not carry over; SCALARE returns a
            // one-row table whose RESULT column holds the value as text.
            q = _dao.getQuery();
            q.addParamSQL("@max", DbType.Int32, ParameterDirection.Input, 40);
            Assert.Equal("2", q.executeSQL("SELECT COUNT(*) FROM CLIENTI WHERE ETA < @max", CommandType.Text, eDBTipoRisultato.SCALARE).Tables[0].Rows[0]["RESULT"]);
        }

        [Fact]
        public void Collection_GivesTableAndValuesOfLoadedEntities()
        {
            EPSSQLCollection l = _clienti.carica();
            // Table columns are named table_column; getValues gives each entity a dictionary keyed
            // by field name with text values, and Bruno's NULL note comes back empty.
            Assert.Equal("Anna,Bruno", string.Join(",", l.Table.Rows.Cast<DataRow>().Select(r => r["CLIENTI_NOME"])));
            var values = (IDictionary<string, string>)l.getValues()[1];
            Assert.Equal("45", values["Eta"]);
            Assert.Equal("", values["Note"]);
        }

        [Fact]
        public void CollectionTable_FollowsEveryChangeOfTheList()
        {
            EPSSQLCollection l = _clienti.carica();
            Assert.Equal(2, l.Table.Rows.Count);
            Cliente c = new Cliente();
            c["Nome"] = "Dario";
            // The table follows Insert, RemoveAt, Add and Clear on the list, and a collection made
            // with new also fills its table on Add.
            l.Insert(0, c);
            Assert.Equal("Dario", l.Table.Rows[0]["CLIENTI_NOME"]);
            l.RemoveAt(0);
            l.RemoveAt(0);
            l.RemoveAt(0);
            Assert.Empty(l.Table.Rows);
            l.Add(c);
            Assert.Single(l.Table.Rows);
            l.Clear();
            Assert.Empty(l.Table.Rows);

            EPSSQLCollection nuova = new EPSSQLCollection();
            nuova.Add(c);
            Assert.Equal("Dario", nuova.Table.Rows[0]["CLIENTI_NOME"]);
        }
    }
}
