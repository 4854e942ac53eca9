/*
 * Checks DictionaryFactory's XML round trip, its null results for unreadable input, its Compare
 * rules, and the Parameters.Get lookup. The dictionaries are Hashtables built by Dico. Most tests
 * use fresh temporary file names. The exception is parameters.xml, which the last test writes in
 * the working directory so that Parameters.Get can find it.
 */
using System;
using System.Collections;
using System.IO;
using ParametersControl;
using Xunit;

// The smart-card, Cyvira and device stand-ins read process-wide state (environment, open reader),
// so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class ParametersControlTests
    {
        /// <summary>
        /// Reads the arguments as key, value, key, value; an odd count throws
        /// IndexOutOfRangeException on the missing value, and a repeated key keeps its last value.
        /// </summary>
        static Hashtable Dico(params string[] pairs)
        {
            Hashtable dico = new Hashtable();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                dico[pairs[i]] = pairs[i + 1];
            }
            return dico;
        }

        [Fact]
        public void SaveThenLoadGivesTheSameDictionary()
        {
            // GetTempFileName creates an empty file, which Save replaces with the section.
            string file = Path.GetTempFileName();
            Hashtable saved = Dico("host", "127.0.0.1", "port", "9000");

            DictionaryFactory.Save(saved, file, "Section");
            IDictionary loaded = DictionaryFactory.Load(file, "Section");

            Assert.Equal(2, loaded.Count);
            Assert.Equal("9000", loaded["port"]);
            Assert.True(DictionaryFactory.Compare(saved, loaded));
        }

        [Fact]
        public void LoadGivesNullForMissingFileSectionOrBadXml()
        {
            string file = Path.GetTempFileName();
            DictionaryFactory.Save(Dico("a", "1"), file, "Section");
            string broken = Path.GetTempFileName();
            // The add element is never closed, so this file is malformed XML.
            File.WriteAllText(broken, "<Section><add key=\"a\" value=\"1\"></Section>");

            // All three failures give null rather than an exception: a missing file, a section
            // name that is not in the file, and XML that cannot be parsed.
            Assert.Null(DictionaryFactory.Load(file + ".missing", "Section"));
            Assert.Null(DictionaryFactory.Load(file, "Other"));
            Assert.Null(DictionaryFactory.Load(broken, "Section"));
        }

        [Fact]
        public void CompareChecksNullsCountsAndValues()
        {
            // Key order does not matter. Two nulls compare equal, but null against a dictionary
            // does not. An extra key or a different value gives false.
            Assert.True(DictionaryFactory.Compare(Dico("a", "1", "b", "2"), Dico("b", "2", "a", "1")));
            Assert.False(DictionaryFactory.Compare(Dico("a", "1", "b", "2"), Dico("a", "1", "b", "3")));
            Assert.False(DictionaryFactory.Compare(Dico("a", "1"), Dico("a", "1", "b", "2")));
            Assert.True(DictionaryFactory.Compare(null, null));
            Assert.False(DictionaryFactory.Compare(Dico("a", "1"), null));
            Assert.False(DictionaryFactory.Compare(null, Dico("a", "1")));
        }

        [Fact]
        public void SaveOfANonStringValueThrowsSaveError()
        {
            Hashtable dico = new Hashtable();
            // An int value, rather than a string, makes Save fail with an Exception whose message
            // starts with "Save Error".
            dico["count"] = 3;

            Exception ex = Assert.Throws<Exception>(
                () => DictionaryFactory.Save(dico, Path.GetTempFileName(), "Section"));
            Assert.StartsWith("Save Error", ex.Message);
        }

        [Fact]
        public void ParametersGetReadsParametersXml()
        {
            DictionaryFactory.Save(Dico("device", "printer-1"), "parameters.xml", "Parameters");

            Assert.Equal("printer-1", Parameters.Get("device"));
        }
    }
}
