/*
 * Runs one SQLite file through both data layers in turn. Main recreates the file with two tables,
 * then uses the EPSSQL DAO and ClienteBO to insert, filter, update and delete customers, printing
 * each result. Afterwards it opens a MagazzinoContext on the same connection string so that
 * ArticoloProvider can save and list articles. SQLiteConfiguration lets EF6 build the SQLite
 * provider the context needs, and the columns of Cliente and Articolo must match the CREATE TABLE
 * text in Main.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using System.IO;
using ZALVATIA.Data.EF;
using ZALVATIA.Data.EPSSQL;
using ZALVATIA.Data.Shared.EF;

namespace Example
{
    /// <summary>
    /// A customer mapped with EPSSQL, with logical delete.
    /// </summary>
    public class Cliente : EPSSQLEntity
    {
        public Cliente()
        {
            // Field names such as "Nome" are what the indexer takes, as in c["Nome"]; the second
            // argument is the column in CLIENTI.
            addTable("CLIENTI");
            addFieldInt("ID", "ID", 4, true);
            addFieldString("Nome", "NOME", 50, true);
            addFieldInt("Eta", "ETA", 4, true);
            defineFieldID("ID");
            init(true);
        }
    }

    public class ClienteBO : EPSSQLBO
    {
        public ClienteBO(EPSSQLDAO DAO)
        {
            _DAO = DAO;
            _EPSSQLCollectionType = typeof(Cliente);
        }
    }

    /// <summary>
    /// An article read and written through Entity Framework.
    /// </summary>
    public class Articolo : EFEntityLogical
    {
        public int ID { get; set; }
        public string NOME { get; set; }
    }

    /// <summary>
    /// Registers SQLite for EF6; the netstandard System.Data.SQLite gives EF no provider factory by
    /// itself.
    /// </summary>
    public class SQLiteConfiguration : DbConfiguration, IDbProviderFactoryResolver
    {
        public SQLiteConfiguration()
        {
            // EF6 finds a DbConfiguration subclass in the context's assembly by itself, so nothing
            // in Main registers this one; provider services are taken from the EF6 factory.
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            SetProviderServices("System.Data.SQLite", (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
            SetProviderFactoryResolver(this);
        }

        public DbProviderFactory ResolveProviderFactory(DbConnection connection)
        {
            // Plain SQLite connections, which MagazzinoContext opens, resolve to the ADO.NET
            // factory; any other connection gets the EntityClient factory.
            return connection is SQLiteConnection ? SQLiteFactory.Instance : (DbProviderFactory)EntityProviderFactory.Instance;
        }
    }

    public class MagazzinoContext : DbContext
    {
        /// <summary>
        /// true hands the new connection to the context, which disposes it with itself.
        /// </summary>
        public MagazzinoContext(string ConnString) : base(new SQLiteConnection(ConnString), true)
        {
            // With no initializer EF neither creates nor checks the schema, so Main must make the
            // tables first.
            Database.SetInitializer<MagazzinoContext>(null);
        }

        public DbSet<Articolo> Articoli { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Articolo>().ToTable("ARTICOLI");
        }
    }

    public class ArticoloProvider : EFProvider<Articolo>
    {
        public ArticoloProvider(MagazzinoContext ctx)
        {
            Ctx = ctx;
            Set = ctx.Articoli;
        }
    }

    public static class Program
    {
        public static void Main()
        {
            string file = Path.Combine(Path.GetTempPath(), "zalvatia-example.db");
            // File.Delete does nothing when the file is missing, so each run starts from an empty
            // database.
            File.Delete(file);
            string ConnString = "Data Source=" + file;
            using (SQLiteConnection conn = new SQLiteConnection(ConnString))
            {
                conn.Open();
                // ARTICOLI has one column for each property of Articolo, with DBDEL NOT NULL to
                // match its non-nullable bool; CLIENTI carries the DB audit columns next to the
                // mapped ones.
                new SQLiteCommand("CREATE TABLE CLIENTI (ID INTEGER PRIMARY KEY AUTOINCREMENT, NOME VARCHAR(50), ETA INTEGER, DBDEL BOOLEAN, " +
                    "DBUSERINS VARCHAR(50), DBUSERUPD VARCHAR(50), DBUSERDEL VARCHAR(50), DBDATEINS DATETIME, DBDATEUPD DATETIME, DBDATEDEL DATETIME);" +
                    "CREATE TABLE ARTICOLI (ID INTEGER PRIMARY KEY AUTOINCREMENT, NOME TEXT, DBDEL BOOLEAN NOT NULL, " +
                    "DBDATEINS DATETIME, DBDATEUPD DATETIME, DBDATEDEL DATETIME);", conn).ExecuteNonQuery();
            }

            // EPSSQL
            EPSSQLDAO DAO = new EPSSQLDAO(eDBTipo.SQLITE, ConnString, false);
            DAO.creaDominio(new List<Type> { typeof(Cliente) });
            ClienteBO BO = new ClienteBO(DAO);
            foreach (string nome in new[] { "Anna", "Bruno" })
            {
                Cliente c = new Cliente();
                c["Nome"] = nome;
                // Eta is ten per letter: Anna gets 40, Bruno 50. salva fills c["ID"], so the
                // output shows 1 and then 2.
                c["Eta"] = nome.Length * 10;
                Console.WriteLine("salva {0}: {1}, ID {2}", nome, BO.salva(c), c["ID"]);
            }
            // Eta > 0 keeps both rows and the descending order by Nome puts Bruno first, so l[0]
            // is Bruno and l[1] Anna; false leaves logically deleted rows out.
            EPSSQLCollection l = BO.carica(new[] { EPSSQLExpression.GT("Eta", 0) }, new[] { EPSSQLOrder.Order("Nome", EPSSQLOrder.eOrderType.DESC) }, false);
            foreach (EPSSQLEntity e in l)
            {
                Console.WriteLine("carica: {0} {1}", e["Nome"], e["Eta"]);
            }
            l[0]["Eta"] = 51;
            Console.WriteLine("salva {0} con Eta 51: {1}", l[0]["Nome"], BO.salva(l[0]));
            Console.WriteLine("cancella {0}: {1}", l[1]["Nome"], BO.cancella(l[1]));
            // Anna is now only marked as deleted, so this plain load prints Bruno with Eta 51
            // alone.
            foreach (EPSSQLEntity e in BO.carica())
            {
                Console.WriteLine("carica: {0} {1}", e["Nome"], e["Eta"]);
            }

            // Entity Framework
            using (MagazzinoContext ctx = new MagazzinoContext(ConnString))
            {
                ArticoloProvider provider = new ArticoloProvider(ctx);
                Console.WriteLine("save: {0}", provider.save(new List<Articolo> { new Articolo { NOME = "Vite" }, new Articolo { NOME = "Dado" } }));
                // No filters and an order by NOME list Dado before Vite; DBDATEINS was filled by
                // save.
                foreach (Articolo a in provider.load(new List<string>(), new List<string> { "NOME" }))
                {
                    Console.WriteLine("load: {0} {1} inserito {2}", a.ID, a.NOME, a.DBDATEINS);
                }
            }
        }
    }
}
