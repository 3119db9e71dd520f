/*
 * Each test gets its own SQLite file in the temp folder, and Dispose deletes that file.
 * StoreHeading inserts rows into Authority_db through UpdateSQL with named parameters. The
 * assertions expect SearchSQL to return a Hashtable keyed "display", "normalized" and "uri" rather
 * than by column name, and an empty table when no row matches.
 */
using System;
using System.Collections;
using System.IO;
using local_api;
using Xunit;

namespace local_api.Tests
{
    public class AuthorityTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets a fresh GUID name
        /// ("N" gives 32 hex digits without hyphens) and never sees rows left by another test.
        /// </summary>
        private readonly string pdatabase_path = Path.Combine(Path.GetTempPath(), "authority_" + Guid.NewGuid().ToString("N") + ".db");
        private readonly Bib_Actions pbib = new Bib_Actions();

        public void Dispose()
        {
            // File.Delete does not throw when the file is absent, so a test that never created the
            // database still disposes cleanly.
            File.Delete(pdatabase_path);
        }

        private void StoreHeading(string vocab, string display, string normalized, string uri)
        {
            Hashtable parameters = new Hashtable();
            parameters.Add("@vocab", vocab);
            parameters.Add("@display", display);
            parameters.Add("@normalized", normalized);
            parameters.Add("@uri", uri);
            // Asserting here makes a failed insert stop the calling test at the insert, not later
            // at the search.
            Assert.True(pbib.UpdateSQL(pdatabase_path, "INSERT INTO Authority_db (vocab_index, display_text, normalized_text, uris) VALUES (@vocab, @display, @normalized, @uri)", parameters));
        }

        [Fact]
        public void StoredHeadingIsFoundByItsNormalizedText()
        {
            Assert.True(pbib.CreateDatabase(pdatabase_path));
            StoreHeading("lcsh", "Cats.", "cats", "http://id.loc.gov/authorities/subjects/sh85021262");
            StoreHeading("lcsh", "Dogs.", "dogs", "http://id.loc.gov/authorities/subjects/sh85038796");

            // Two rows are stored, so the search must pick the "dogs" row and not simply return
            // the first one.
            Hashtable found = pbib.SearchSQL(pdatabase_path, "SELECT display_text, normalized_text, uris FROM Authority_db WHERE normalized_text = 'dogs'");

            Assert.Equal("Dogs.", found["display"]);
            Assert.Equal("dogs", found["normalized"]);
            Assert.Equal("http://id.loc.gov/authorities/subjects/sh85038796", found["uri"]);
            Assert.Empty(pbib.SearchSQL(pdatabase_path, "SELECT display_text, normalized_text, uris FROM Authority_db WHERE normalized_text = 'birds'"));
        }

        [Fact]
        public void CreateDatabaseOnAnExistingTableReturnsFalse()
        {
            Assert.True(pbib.CreateDatabase(pdatabase_path));
            // The second call targets a file whose tables already exist, and the test expects
            // false rather than an exception.
            Assert.False(pbib.CreateDatabase(pdatabase_path));
        }
    }
}
