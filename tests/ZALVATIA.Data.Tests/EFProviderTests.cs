using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZALVATIA.Data.EF;
using ZALVATIA.Data.Shared.EF;

namespace ZALVATIA.Data.Tests
{
    public class EFProviderTests
    {
        public class Item : EFEntity
        {
            public int ID { get; set; }
            public string Name { get; set; }
            public DateTime Date { get; set; }
        }

        [Fact]
        public void ApplyOrdersGenericEnumerable_SortsByEachOrderInTurn()
        {
            var items = new List<Item>
            {
                new Item { ID = 1, Name = "B", Date = new DateTime(2026, 1, 1) },
                new Item { ID = 2, Name = "A", Date = new DateTime(2026, 1, 1) },
                new Item { ID = 3, Name = "A", Date = new DateTime(2026, 6, 1) },
            };
            var sorted = EFProvider<Item>.ApplyOrdersGenericEnumerable(items, new List<string> { "Name", "Date xyz" });
            Assert.Equal(new[] { 3, 2, 1 }, sorted.Select(i => i.ID));
        }
    }
}
