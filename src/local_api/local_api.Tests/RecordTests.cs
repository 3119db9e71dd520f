/*
 * These tests exercise Bib_Actions' MARC record calls against a temp SQLite file built from the
 * marc_db.sql schema beside the test assembly. CreateWithRecords loads the two records in Records,
 * and the tests expect them to get ids "1" and "2" in order. Search takes an itype from 0 to 4,
 * which the example program maps to title, author, isbn, keyword and control. When nothing
 * matches, Search is expected to return a list holding one empty string.
 */
using System;
using System.Collections;
using System.Data.SQLite;
using System.IO;
using local_api;
using Xunit;

namespace local_api.Tests
{
    public class RecordTests : IDisposable
    {
        /// <summary>
        /// The records are in mnemonic MARC text. Each C# "\\" is one backslash, which marks a
        /// blank indicator, and a blank line ends each record.
        /// </summary>
        private const string Records =
            "=LDR  00000nam  2200000 a 4500\n" +
            "=001  ocm111\n" +
            "=020  \\\\$a0131103628\n" +
            "=100  1\\$aKernighan, Brian W.\n" +
            "=245  14$aThe C programming language\n" +
            "\n" +
            "=LDR  00000nam  2200000 a 4500\n" +
            "=001  ocm222\n" +
            "=020  \\\\$a0262510871\n" +
            "=100  1\\$aAbelson, Harold.\n" +
            "=245  10$aStructure and interpretation of computer programs\n" +
            "=650  \\0$aLISP (Computer program language)\n" +
            "\n";

        private readonly string pdatabase_path = Path.Combine(Path.GetTempPath(), "marc_" + Guid.NewGuid().ToString("N") + ".db");
        private readonly Bib_Actions pbib = new Bib_Actions();

        public RecordTests()
        {
            // Search, CreateRecord and UpdateRecord take no path here, so the test file is set on
            // Database_Host before any of them runs.
            pbib.Database_Host = pdatabase_path;
            pbib.API_KEY = "key";
        }

        public void Dispose()
        {
            File.Delete(pdatabase_path);
        }

        private void CreateWithRecords()
        {
            Assert.True(pbib.CreateDatabase(pdatabase_path, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "marc_db.sql"))));
            // Passing Error_Message as the assertion message shows the library's reason when
            // loading fails.
            Assert.True(pbib.CreateRecord(Records), pbib.Error_Message);
        }

        private string FindOne(string search, int itype)
        {
            ArrayList found = pbib.Search(search, itype);
            // Assert.Single also covers the no-match case, where the one element is "".
            Assert.Single(found);
            return (string)found[0];
        }

        /// <summary>
        /// Each row pairs a search type with text found only in one record. For example,
        /// "0262510871" is in the second record's 020, so itype 2 must return the record whose 901
        /// $a gives "2".
        /// </summary>
        [Theory]
        [InlineData("interpretation", 0, "2")]
        [InlineData("Kernighan", 1, "1")]
        [InlineData("0262510871", 2, "2")]
        [InlineData("LISP", 3, "2")]
        [InlineData("ocm111", 4, "1")]
        public void EachSearchTypeFindsOnlyTheRightRecord(string search, int itype, string id)
        {
            CreateWithRecords();

            string record = FindOne(search, itype);

            Assert.Contains(search, record);
            Assert.Equal(id, pbib.GetRecordId(record, "901", "a"));
            Assert.Equal("key", pbib.API_KEY);
        }

        [Fact]
        public void SearchThatMatchesNothingReturnsOneEmptyString()
        {
            CreateWithRecords();

            Assert.Equal("", FindOne("Dickens", 0));
        }

        [Fact]
        public void GetRecordAddsTheIdThatGetRecordIdReads()
        {
            CreateWithRecords();
            // GetRecord uses a connection the caller opens and closes.
            SQLiteConnection conn = pbib.MakeConnection(pdatabase_path);
            conn.Open();

            string record = pbib.GetRecord(conn, "2");
            conn.Close();

            Assert.StartsWith("=LDR  00000nam", record);
            // The test expects GetRecord to append this 901 line, from which GetRecordId reads
            // "2".
            Assert.EndsWith("=901  \\$ame2", record);
            Assert.Equal("2", pbib.GetRecordId(record, "901", "a"));
            // The raw input text has no 901 field, so GetRecordId returns "".
            Assert.Equal("", pbib.GetRecordId(Records, "901", "a"));
        }

        [Fact]
        public void UpdateByIdReplacesTheRecord()
        {
            CreateWithRecords();
            string record = FindOne("ocm111", 4);
            string changed = record.Replace("The C programming language", "The D programming language");

            // The 901 field carried over from the found record supplies id "1", so the update
            // targets the stored record.
            Assert.True(pbib.UpdateRecord(changed, pbib.GetRecordId(record, "901", "a")), pbib.Error_Message);

            Assert.Equal("1", pbib.GetRecordId(FindOne("The D programming", 0), "901", "a"));
            // The old title must vanish from both the title search (0) and the keyword search (3),
            // so the update has to refresh both indexes.
            Assert.Equal("", FindOne("The C programming", 0));
            Assert.Equal("", FindOne("The C programming", 3));
            Assert.Equal("1", pbib.GetRecordId(FindOne("The D programming", 3), "901", "a"));
            // The count stays at 2, which shows the update replaced the record instead of adding
            // one.
            Assert.Equal(2, pbib.Search("=LDR", 3).Count);
        }

        [Fact]
        public void UpdateByControlNumberChangesAKnownRecordAndAddsAnUnknownOne()
        {
            CreateWithRecords();
            // Searching from index 1 skips the "=LDR" at position 0, so the substring holds only
            // the second record, with its trailing blank line.
            string changed = Records.Substring(Records.IndexOf("=LDR", 1)).Replace("Abelson", "Sussman");
            string unknown = changed.Replace("ocm222", "ocm333");

            // With an empty id and a control number, the record whose 001 is ocm222 is expected to
            // be replaced in place and keep id "2".
            Assert.True(pbib.UpdateRecord(changed, "", false, "ocm222"), pbib.Error_Message);
            Assert.Equal("2", pbib.GetRecordId(FindOne("Sussman", 1), "901", "a"));
            Assert.Equal("", FindOne("Abelson", 1));
            Assert.Equal(2, pbib.Search("=LDR", 3).Count);

            // An unknown control number adds a new record instead, which gets the next id, "3".
            Assert.True(pbib.UpdateRecord(unknown, "", false, "ocm333"), pbib.Error_Message);
            Assert.Equal("3", pbib.GetRecordId(FindOne("ocm333", 4), "901", "a"));
            Assert.Equal(3, pbib.Search("=LDR", 3).Count);
        }

        [Fact]
        public void CreateRecordWithAMalformedLineFailsStoresNothingAndLeavesLaterCallsWorking()
        {
            CreateWithRecords();

            // The "=24" line has no field content, so the whole create is expected to fail.
            Assert.False(pbib.CreateRecord("=LDR  00000nam  2200000 a 4500\n=001  ocm333\n=24\n\n"));

            // No part of the rejected record may be stored, not even the 001 that came before the
            // bad line.
            Assert.Equal("", FindOne("ocm333", 4));
            Assert.True(pbib.CreateRecord(Records), pbib.Error_Message);
            // The count is 4 because the two original records plus two newly added ones are
            // stored.
            Assert.Equal(4, pbib.Search("=LDR", 3).Count);
        }

        [Fact]
        public void CreateRecordWithoutTheRecordTablesFails()
        {
            // Without a schema file, CreateDatabase does not build the tables CreateRecord needs.
            Assert.True(pbib.CreateDatabase(pdatabase_path));

            Assert.False(pbib.CreateRecord(Records));
            Assert.NotEqual("", pbib.Error_Message);
        }
    }
}
