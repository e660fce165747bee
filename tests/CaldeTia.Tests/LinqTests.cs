/*
 * Exercises DynaFilter and DynaSort on a small Item list. Results are reduced to their names so
 * that both order and membership can be compared directly.
 */
using System.Collections.Generic;
using System.Linq;
using Selriza.LINQ;
using Xunit;

namespace CaldeTia.Tests
{
    public class LinqTests
    {
        public class Item
        {
            public string Name { get; set; }
            public int Size { get; set; }
            public Item Owner { get; set; }
        }

        static List<string> Names(List<Item> items) { return items.Select(x => x.Name).ToList(); }

        [Fact]
        public void DynaFilterFiltersByContainsStartsWithAndReverse()
        {
            var items = new List<Item> { new Item { Name = "alpha" }, new Item { Name = "beta" }, new Item { Name = "alphabet" } };
            // The default match is a case-insensitive contains: "BET" keeps "beta" and "alphabet"
            // and drops "alpha".
            Assert.Equal(new[] { "beta", "alphabet" }, Names(DynaFilter.Filter(items, new List<BaseFilter> { new BaseFilter { Field = "Name", Value = "BET" } })));
            // "alphabet" contains "bet" but not at its start, so only "beta" is left.
            Assert.Equal(new[] { "beta" }, Names(DynaFilter.Filter(items, new List<BaseFilter> { new BaseFilter { Field = "Name", Value = "bet", Mode = BaseFilterMode.StartsWith } })));
            // With ReverseCheck the item's name is looked for inside the value: "alpha" and "beta"
            // both occur in "alpha beta", while "alphabet" does not.
            Assert.Equal(new[] { "alpha", "beta" }, Names(DynaFilter.Filter(items, new List<BaseFilter> { new BaseFilter { Field = "Name", Value = "alpha beta", ReverseCheck = true } })));
        }

        [Fact]
        public void DynaSortSortsByFieldAndSortExByDottedPath()
        {
            var items = new List<Item>
            {
                new Item { Name = "a", Size = 2, Owner = new Item { Name = "z" } },
                new Item { Name = "b", Size = 3, Owner = new Item { Name = "x" } },
                new Item { Name = "c", Size = 1, Owner = new Item { Name = "y" } }
            };
            // Sizes 2, 3, 1 sorted descending give b, a, c. The next line relies on
            // SortMode.ToString producing a string that Sort accepts, and ascending order gives c,
            // a, b.
            Assert.Equal(new[] { "b", "a", "c" }, Names(DynaSort.Sort(items, "Size DESC")));
            Assert.Equal(new[] { "c", "a", "b" }, Names(DynaSort.Sort(items, new SortMode { Field = "Size", Ascending = true }.ToString())));
            // Owner names z, x, y sorted ascending give b, c, a, so SortEx follows the dotted path
            // into the Owner object.
            Assert.Equal(new[] { "b", "c", "a" }, Names(DynaSort.SortEx(items, "Owner.Name ASC")));
        }
    }
}
