/*
 * Checks EFProvider against a SQLite file made for each test. The constructor creates ARTICOLI and
 * NOTE, seeds three rows in each, and opens one context shared by two providers; Dispose closes
 * that context before deleting the file. Articolo has logical delete and Nota does not, so the two
 * providers cover both paths of delete and save. Reads that must see the stored rows rather than
 * entities already tracked by the shared context go through Fresh, a second context on the same
 * file.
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
using System.Linq;
using System.Linq.Expressions;
using Xunit;
using ZALVATIA.Data.EF;
using ZALVATIA.Data.Shared.EF;

namespace ZALVATIA.Data.Tests
{
    public class Articolo : EFEntityLogical
    {
        public int ID { get; set; }
        public string NOME { get; set; }
        public int QTA { get; set; }
    }

    /// <summary>
    /// Plain EFEntity without the logical fields, so delete really removes its rows.
    /// </summary>
    public class Nota : EFEntity
    {
        public int ID { get; set; }
        public string TESTO { get; set; }
    }

    /// <summary>
    /// Registers SQLite for EF6 under Mono, where the netstandard System.Data.SQLite gives EF no
    /// provider factory by itself.
    /// </summary>
    public class SQLiteConfiguration : DbConfiguration, IDbProviderFactoryResolver
    {
        public SQLiteConfiguration()
        {
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            SetProviderServices("System.Data.SQLite", (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
            SetProviderFactoryResolver(this);
        }

        public DbProviderFactory ResolveProviderFactory(DbConnection connection)
        {
            return connection is SQLiteConnection ? SQLiteFactory.Instance : (DbProviderFactory)EntityProviderFactory.Instance;
        }
    }

    public class MagazzinoContext : DbContext
    {
        static MagazzinoContext()
        {
            // Set once for the type: EF neither creates nor checks the schema, which the test
            // constructor builds by hand.
            Database.SetInitializer<MagazzinoContext>(null);
        }

        public MagazzinoContext(string file) : base(new SQLiteConnection("Data Source=" + file), true)
        {
        }

        public DbSet<Articolo> Articoli { get; set; }
        public DbSet<Nota> Note { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Articolo>().ToTable("ARTICOLI");
            modelBuilder.Entity<Nota>().ToTable("NOTE");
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

    public class NotaProvider : EFProvider<Nota>
    {
        public NotaProvider(MagazzinoContext ctx)
        {
            Ctx = ctx;
            Set = ctx.Note;
        }
    }

    public class EFProviderTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, and the Guid name gives each one its own
        /// file.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        private readonly MagazzinoContext _ctx;
        private readonly ArticoloProvider _articoli;
        private readonly NotaProvider _note;

        public EFProviderTests()
        {
            using (var conn = new SQLiteConnection("Data Source=" + _file))
            {
                conn.Open();
                // Autoincrement gives Vite ID 1, Bullone 2 and Dado 3, with QTA 10, 3 and 7; only
                // Vite has stored dates, which the save test checks are kept.
                new SQLiteCommand("CREATE TABLE ARTICOLI (ID INTEGER PRIMARY KEY AUTOINCREMENT, NOME TEXT, QTA INTEGER NOT NULL, " +
                    "DBDEL BOOLEAN NOT NULL, DBDATEINS DATETIME, DBDATEUPD DATETIME, DBDATEDEL DATETIME);" +
                    "CREATE TABLE NOTE (ID INTEGER PRIMARY KEY AUTOINCREMENT, TESTO TEXT);" +
                    "INSERT INTO ARTICOLI (NOME, QTA, DBDEL, DBDATEINS, DBDATEUPD) VALUES ('Vite', 10, 0, '2026-01-01 00:00:00', '2026-01-01 00:00:00'), " +
                    "('Bullone', 3, 0, NULL, NULL), ('Dado', 7, 0, NULL, NULL);" +
                    "INSERT INTO NOTE (TESTO) VALUES ('uno'), ('due'), ('tre');", conn).ExecuteNonQuery();
            }
            _ctx = new MagazzinoContext(_file);
            _articoli = new ArticoloProvider(_ctx);
            _note = new NotaProvider(_ctx);
        }

        public void Dispose()
        {
            // The context owns the connection, so disposing it first releases the file before it
            // is deleted.
            _ctx.Dispose();
            File.Delete(_file);
        }

        /// <summary>
        /// A new context has no tracked entities, so loads through it read the rows as stored.
        /// </summary>
        private MagazzinoContext Fresh()
        {
            return new MagazzinoContext(_file);
        }

        private static string Names(IEnumerable<Articolo> l)
        {
            return string.Join(",", l.Select(a => a.NOME));
        }

        [Fact]
        public void load_FindsAllByIDByKeysAndSingle()
        {
            Assert.Equal("Vite,Bullone,Dado", Names(_articoli.load()));
            Assert.Equal("Bullone", _articoli.load(2).NOME);
            Assert.Equal("Dado", _articoli.load(new Dictionary<string, object> { { "ID", 3 } }).NOME);
            // An ID with no row gives null rather than throwing.
            Assert.Null(_articoli.load(99));
            Assert.Equal("due", _note.loadSingle(2).TESTO);
        }

        [Fact]
        public void load_AppliesExpressionsAndStringFiltersAndOrders()
        {
            var where = _articoli.getExpressionsList();
            where.Add(a => a.QTA > 4);
            // QTA > 4 keeps Vite (10) and Dado (7) and drops Bullone (3); with no order the rows
            // come in ID order.
            Assert.Equal("Vite,Dado", Names(_articoli.load(where)));
            // The string form gives the same rows, and "NOME desc" puts Vite before Dado.
            Assert.Equal("Vite,Dado", Names(_articoli.load(new List<string> { "QTA > 4", "NOME != \"x\"" }, new List<string> { "NOME desc" })));
        }

        [Fact]
        public void loadPaged_GivesThePageAndTheTotal()
        {
            // QTA > 1 keeps all three, ordered by QTA as Bullone, Dado, Vite; the page holds the
            // one row after the first, Dado, while Total counts every filtered row, 3.
            EFPagedResult<Articolo> page = _articoli.load(new List<string> { "QTA > 1" }, new List<string> { "QTA" }, 1, 1);
            Assert.Equal("Dado", Names(page.Rows));
            Assert.Equal(3, page.Total);
            // With no orders the rows stay in ID order, so the same page gives Bullone.
            page = _articoli.load(new List<string>(), null, 1, 1);
            Assert.Equal("Bullone", Names(page.Rows));
        }

        [Fact]
        public void save_SetsTheLogicalDatesOfANewAndAStoredEntity()
        {
            Articolo nuovo = new Articolo { NOME = "Rondella", QTA = 1 };
            Assert.True(_articoli.save(nuovo));
            // The insert fills the entity's ID, and one save sets both dates to the same value.
            Articolo letto = new ArticoloProvider(Fresh()).load(nuovo.ID);
            Assert.Equal("Rondella", letto.NOME);
            Assert.NotNull(letto.DBDATEINS);
            Assert.Equal(letto.DBDATEINS, letto.DBDATEUPD);

            // A detached entity with ID 1 updates the stored row through a new context; its own
            // DBDATEINS is replaced by the stored one, and DBDATEUPD ends up later than it.
            Assert.True(new ArticoloProvider(Fresh()).save(new Articolo { ID = 1, NOME = "Vite M4", QTA = 9, DBDATEINS = DateTime.Now }));
            letto = new ArticoloProvider(Fresh()).load(1);
            Assert.Equal("Vite M4", letto.NOME);
            Assert.Equal(new DateTime(2026, 1, 1), letto.DBDATEINS);
            Assert.True(letto.DBDATEUPD > letto.DBDATEINS);
        }

        [Fact]
        public void saveList_InsertsTwoNewEntities()
        {
            Assert.True(_articoli.save(new List<Articolo> { new Articolo { NOME = "A", QTA = 1 }, new Articolo { NOME = "B", QTA = 2 } }));
            // Both new rows are stored and listed after the seeded ones.
            Assert.Equal("Vite,Bullone,Dado,A,B", Names(new ArticoloProvider(Fresh()).load()));
        }

        [Fact]
        public void delete_RemovesAPlainRowAndMarksALogicalOne()
        {
            Assert.True(_note.delete(new Nota { ID = 1 }));
            Assert.True(_note.delete(2));
            // Deleting an ID with no row still returns true.
            Assert.True(_note.delete(99));
            Assert.Equal("tre", string.Join(",", new NotaProvider(Fresh()).load().Select(n => n.TESTO)));

            Assert.True(_articoli.delete(new List<int> { 1, 2 }));
            var stored = new ArticoloProvider(Fresh()).load();
            // Logical delete keeps the rows and load() still returns them with the flag set; Dado,
            // not in the list, stays unmarked.
            Assert.Equal("Vite,Bullone,Dado", Names(stored));
            Assert.True(stored[0].DBDEL && stored[0].DBDATEDEL.HasValue);
            Assert.False(stored[2].DBDEL);
        }

        [Fact]
        public void reload_ReadsTheStoredValuesAgain()
        {
            Articolo a = _articoli.loadSingle(1);
            a.NOME = "cambiato";
            // reload drops the unsaved change on the tracked entity and gives back the stored
            // NOME.
            Assert.Equal("Vite", _articoli.reload(a).NOME);
        }

        [Fact]
        public void ApplyOrdersQueryable_TurnsAnyOtherWordIntoDescending()
        {
            // Any word other than ASC after the property sorts descending: QTA 10, 7, 3.
            Assert.Equal("Vite,Dado,Bullone", Names(_articoli.ApplyOrdersQueryable(_articoli.getQueryable(), new List<string> { "QTA xyz" })));
            Assert.Equal("Bullone,Dado,Vite", Names(_articoli.ApplyOrdersQueryable(_articoli.getQueryable(), new List<string> { "NOME ASC" })));
        }

        [Fact]
        public void ApplyOrdersGenericEnumerable_SortsByEachOrderInTurn()
        {
            var items = new List<Articolo>
            {
                new Articolo { NOME = "B", QTA = 1 },
                new Articolo { NOME = "A", QTA = 1 },
                new Articolo { NOME = "A", QTA = 6 },
            };
            // Orders apply in turn: NOME ascending, then QTA descending within equal names, giving
            // A with 6, A with 1, then B.
            var sorted = EFProvider<Articolo>.ApplyOrdersGenericEnumerable(items, new List<string> { "NOME", "QTA xyz" });
            Assert.Equal(new[] { 6, 1, 1 }, sorted.Select(i => i.QTA));
            Assert.Equal("A,A,B", Names(sorted));
        }
    }
}
