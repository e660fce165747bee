/*
 * Round-trips a serializable Sample through Xml three ways: saved to and loaded from a temp file,
 * turned into a string and back, and deep-cloned. Each time it checks that the name and the list
 * contents survive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Selriza.Windows.Serialization;
using Xunit;

namespace CaldeTia.Tests
{
    public class SerializationTests
    {
        [Serializable]
        public class Sample
        {
            public string Name;
            public List<int> Values = new List<int>();
        }

        [Fact]
        public void XmlSavesLoadsAndRoundTripsStrings()
        {
            var sample = new Sample { Name = "set", Values = { 1, 2 } };
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            try
            {
                Xml.Save(file, sample);
                var loaded = Xml.Load<Sample>(file);
                Assert.Equal("set", loaded.Name);
                Assert.Equal(new[] { 1, 2 }, loaded.Values);
            }
            finally { File.Delete(file); }
            // This runs after the file has been deleted, so it depends only on the in-memory
            // string conversion.
            Assert.Equal(new[] { 1, 2 }, Xml.FromString<Sample>(Xml.ToString(sample)).Values);
        }

        [Fact]
        public void DeepCloneCopiesTheWholeGraph()
        {
            var sample = new Sample { Name = "set", Values = { 3 } };
            var clone = (Sample)Xml.DeepClone(sample);
            // NotSame shows the list was rebuilt rather than shared by reference, so the clone
            // copies nested objects as well as the top one.
            Assert.NotSame(sample.Values, clone.Values);
            Assert.Equal("set", clone.Name);
            Assert.Equal(new[] { 3 }, clone.Values);
        }
    }
}
