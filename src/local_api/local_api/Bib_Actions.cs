/*
 * Stores and searches bibliographic records kept as line-based text in a SQLite file, where a line
 * looks like "=245  10$aTitle" and records are separated by blank lines. CreateRecord and
 * UpdateRecord lead to CreateNewRecord, which keeps each record's full text in MARC_DB and also
 * splits each line into one row per subfield in a table T0xx to T9xx, picked by the tag's first
 * digit; replacing a record first clears its rows with DeleteFromTables. Search finds record ids
 * through those tables or MARC_DB and rebuilds each hit with GetRecord, which adds a 901 line
 * holding the id that GetRecordId later reads back. The shared connection gconn is built once from
 * Database_Host on first use, and Search, DeleteFromTables and CreateNewRecord each open and close
 * it themselves. CreateDatabase, SearchSQL and UpdateSQL instead open their own connection to the
 * path passed in.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SQLite;

namespace local_api
{
    public class Bib_Actions
    {
        private bool pssl;
        private String perror_message = "";

        private String pusername = "";
        private String ppassword = "";
        private String p_host = "";
        private String papikey = "";
        private String pdatabase_host = "";
        private String pdebug_info = "";
        /// <summary>
        /// Field settings take the form tag + "$" + subfield code. Search reads character 0 to pick
        /// the table and character 4 as the subfield, so "245$a" selects table T2xx and subfield
        /// "a", and "1xx$a" selects T1xx. CreateNewRecord compares only the first three characters
        /// of Title_Field with each line's tag.
        /// </summary>
        private String ptitle_field = "245$a";
        private String pauthor_field = "1xx$a";
        private String pisbn_field = "020$a";
        Object pdatabase_path = "";
        /// <summary>
        /// Shared connection for Search, GetRecord, DeleteFromTables and CreateNewRecord. It is
        /// created from Database_Host the first time one of them needs it and is reused after that,
        /// so changing Database_Host later does not affect it.
        /// </summary>
        private SQLiteConnection gconn;

        public Bib_Actions()
        {

        }

        public String Error_Message
        {
            get
            {
                return this.perror_message;
            }
            set
            {
                this.perror_message = value;
            }
        }

        public bool Ignore_SSL_Errors
        {
            get
            {
                return this.pssl;
            }
            set
            {
                this.pssl = value;
            }
        }

        public String Debug_Info
        {
            get
            {
                return pdebug_info;
            }
        }

        public String Title_Field
        {
            get
            {
                return ptitle_field;
            }
            set
            {
                ptitle_field = value;
            }
        }

        public String Author_Field
        {
            get
            {
                return pauthor_field;
            }
            set
            {
                pauthor_field = value;
            }
        }

        public String Isbn_Field
        {
            get
            {
                return pisbn_field;
            }
            set
            {
                pisbn_field = value;
            }
        }

        public String Host
        {
            get
            {
                return p_host;
            }
            set
            {
                p_host = value;
            }
        }

        public String API_KEY
        {
            get
            {
                return papikey;
            }
            set
            {
                papikey = value;
            }
        }

        public string Database_Host
        {
            get
            {
                return pdatabase_host;
            }
            set
            {
                pdatabase_host = value;
            }
        }

        public object Database_Path
        {
            get
            {
                return pdatabase_path;
            }
            set
            {
                pdatabase_path = value;
            }
        }

        /// <summary>
        /// Only builds the connection object from a "uri=file:" connection string. The callers open
        /// it themselves.
        /// </summary>
        public SQLiteConnection MakeConnection(String host)
        {
            return new SQLiteConnection("uri=file:" + host);
        }

        public bool CreateDatabase(string host, string sql = "")
        {
            try
            {
                // An empty file is created first so that the path exists before the connection
                // opens it.
                if (!System.IO.File.Exists(host))
                {
                    System.IO.File.Create(host).Close();
                }
                SQLiteConnection conn = new SQLiteConnection("uri=file:" + host);
                conn.Open();
                SQLiteCommand command = conn.CreateCommand();
                // page_size and encoding only take effect while the database is still empty, which
                // is why they run before the schema statement. synchronous and cache_size apply
                // only to this connection, which is closed at the end.
                command.CommandText = "PRAGMA synchronous = OFF";
                command.ExecuteNonQuery();
                command.CommandText = "PRAGMA page_size = 4096";
                command.ExecuteNonQuery();
                command.CommandText = "PRAGMA cache_size = 10000";
                command.ExecuteNonQuery();
                command.CommandText = "PRAGMA encoding=\"UTF-8\"";
                command.ExecuteNonQuery();
                // An empty sql argument selects the built-in table definition. The record tables
                // used elsewhere in this class (MARC_DB and T0xx to T9xx) are not created by that
                // default.
                if (sql != "")
                {
                    command.CommandText = sql;
                }
                else
                {
                    command.CommandText = "CREATE TABLE Authority_db ( id INTEGER PRIMARY KEY, vocab_index TEXT, display_text TEXT, normalized_text TEXT, uris TEXT)";
                }
                command.ExecuteNonQuery();
                conn.Close();
                return true;
            }
            catch
            {

            }
            return false;
        }

        /// <summary>
        /// Runs a caller-supplied query on its own connection and maps the first three columns of
        /// the first row to the keys "display", "normalized" and "uri". A query with no rows gives
        /// an empty Hashtable.
        /// </summary>
        public Hashtable SearchSQL(string host, string sSQL)
        {
            Hashtable jresults = new Hashtable();

            SQLiteConnection conn = new SQLiteConnection("uri=file:" + host);
            conn.Open();
            SQLiteCommand command = conn.CreateCommand();
            command.CommandText = sSQL;
            SQLiteDataReader reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    jresults.Add("display", reader.GetValue(0));
                    jresults.Add("normalized", reader.GetValue(1));
                    jresults.Add("uri", reader.GetValue(2));
                    // The break stops after the first row. This keeps a second Add with the same
                    // keys from throwing on duplicates.
                    break;
                }
            }
            reader.Close();
            conn.Close();
            return jresults;
        }

        /// <summary>
        /// Each key in parameters becomes a named parameter bound to its value. The result is true
        /// once the statement runs; failures surface as exceptions, not as false.
        /// </summary>
        public bool UpdateSQL(string host, string sSQL, Hashtable parameters)
        {
            SQLiteConnection conn = new SQLiteConnection("uri=file:" + host);
            conn.Open();
            SQLiteCommand command = conn.CreateCommand();
            command.CommandText = sSQL;
            foreach (string key in parameters.Keys)
            {
                // Values are cast to string, so a non-string value in the Hashtable throws
                // InvalidCastException before the statement runs.
                command.Parameters.Add(new SQLiteParameter(key, (string)parameters[key]));
            }
            command.ExecuteNonQuery();
            conn.Close();
            return true;
        }

        public bool Authorize(String host, string apikey)
        {
            return true;
        }

        /// <summary>
        /// Reads the stored text of one MARC_DB row through an already open connection, which
        /// Search passes while its own reader is still active. An id that is not an integer throws
        /// in Convert.ToInt64.
        /// </summary>
        public string GetRecord(object con, string id)
        {
            SQLiteConnection conn = (SQLiteConnection)con;
            SQLiteCommand cmd = conn.CreateCommand();
            cmd.CommandText = "select marc from MARC_DB where id=@id";
            cmd.Parameters.AddWithValue("@id", Convert.ToInt64(id));
            SQLiteDataReader data = cmd.ExecuteReader();
            if (data.HasRows)
            {
                while (data.Read())
                {
                    string marc = data.GetValue(0).ToString();
                    // Trailing newlines are removed first so that the appended 901 line follows
                    // the last field directly. For id "42" the text ends with "=901  \$ame42", and
                    // GetRecordId strips the "me" to get 42 back.
                    marc = marc.TrimEnd("\n".ToCharArray());
                    marc = marc + "\n=901  \\$ame" + id;
                    // Line breaks are switched to the platform's newline. This is why GetRecordId
                    // trims "\r" after splitting on "\n".
                    marc = marc.Replace("\n", Environment.NewLine);
                    data.Close();

                    return marc;
                }
            }

            // An empty string means no row has that id. Search skips such results.
            return "";
        }

        /// <summary>
        /// itype selects the search: 0 title, 1 author and 2 ISBN use the matching field setting, 3
        /// matches the whole stored record text, and 4 matches field 001 in T0xx. The result holds
        /// the full text of each match with its 901 id line added.
        /// </summary>
        public ArrayList Search(string search, int itype = 0)
        {
            if (gconn == null)
            {
                this.gconn = MakeConnection(this.Database_Host);
            }
            // Search opens the connection here and closes it on both the normal and the exception
            // path below.
            gconn.Open();

            ArrayList jresults = new ArrayList();
            // Debug_Info is rebuilt on each call. It lists every matched id followed by the result
            // count.
            this.pdebug_info = "";

            try
            {
                // The term is wrapped in % for a contains match, and any % already in it gets a
                // backslash in front. For example, "cat" becomes "%cat%".
                search = "%" + search.Replace("%", "\\%") + "%";

                SQLiteCommand command = gconn.CreateCommand();
                switch (itype)
                {
                    // With Title_Field "245$a" this queries T2xx for subfield "a". group by cid
                    // collapses several matching subfields of one record into a single hit.
                    case 0:
                        command = new SQLiteCommand("SELECT cid from T" + Title_Field.Substring(0, 1) + "xx where subfield=@subfield and field_data like @search group by cid", gconn);
                        command.Parameters.AddWithValue("@subfield", Title_Field.Substring(4, 1));
                        break;
                    case 1:
                        command = new SQLiteCommand("SELECT cid from T" + Author_Field.Substring(0, 1) + "xx where subfield=@subfield and field_data like @search group by cid", gconn);
                        command.Parameters.AddWithValue("@subfield", Author_Field.Substring(4, 1));
                        break;
                    case 2:
                        command = new SQLiteCommand("SELECT cid from T" + Isbn_Field.Substring(0, 1) + "xx where subfield=@subfield and field_data like @search group by cid", gconn);
                        command.Parameters.AddWithValue("@subfield", Isbn_Field.Substring(4, 1));
                        break;
                    case 3:
                        // Case 3 matches against the full record text, so any field can match. It
                        // returns MARC_DB ids rather than cid values.
                        command = new SQLiteCommand("SELECT id from MARC_DB where marc like @search group by id", gconn);
                        break;
                    case 4:
                        // Case 4 is the lookup UpdateRecord uses for a control number. It matches
                        // field 001 in T0xx regardless of subfield.
                        command = new SQLiteCommand("SELECT cid from T0xx where field = '001' and field_data like @search group by cid", gconn);
                        break;
                }
                // Every case uses @search, so it is bound once after the switch.
                command.Parameters.AddWithValue("@search", search);
                SQLiteDataReader reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        this.pdebug_info = this.pdebug_info + reader.GetValue(0) + "\n";
                        // Each matching id is turned into its full record through GetRecord on the
                        // same connection.
                        string marc = GetRecord(gconn, reader.GetValue(0).ToString());
                        if (marc.Trim().Length > 0)
                        {
                            jresults.Add(marc);
                        }
                    }
                }
                gconn.Close();
            }
            catch (Exception e)
            {
                // On failure the exception text goes to Error_Message, and the ids collected so
                // far stay in Debug_Info.
                this.Error_Message = e.ToString();
                gconn.Close();
            }
            this.pdebug_info = this.pdebug_info + "TARRAY COUNT: " + jresults.Count;
            if (jresults.Count > 0)
            {
                return jresults;
            }
            // When nothing was found or an error occurred, a single empty string is returned
            // instead of an empty list. So a call that returns gives at least one element, and
            // callers check whether element 0 is empty.
            jresults.Add("");
            return jresults;
        }

        /// <summary>
        /// Goes through the two-argument overload with an empty id, which ends in CreateNewRecord
        /// inserting new MARC_DB rows.
        /// </summary>
        public bool CreateRecord(string rec)
        {
            return UpdateRecord(rec, "");
        }

        /// <summary>
        /// Both arguments are strings, so this overload is picked over the four-parameter one. It
        /// forwards with holdings false and no control number.
        /// </summary>
        public bool UpdateRecord(string rec, String id)
        {
            return UpdateRecord(rec, id, false, "");
        }

        /// <summary>
        /// Returns true when the chosen path completes and false after any exception, with the text
        /// in Error_Message. An empty id with an empty soclcnum creates a record. An empty id with
        /// a soclcnum looks the number up first. Any other id replaces that record.
        /// </summary>
        public bool UpdateRecord(string rec, string id, bool holdings = false, string soclcnum = "")
        {
            try
            {
                // The empty id passed on here makes CreateNewRecord take each new cid from a fresh
                // MARC_DB row.
                if (id == "" && soclcnum == "")
                {
                    CreateNewRecord(rec, "");
                }
                else if (id == "" && soclcnum != "")
                {
                    // Search type 4 finds the record whose 001 field contains soclcnum. Because
                    // Search returns at least one element whenever it returns, this check is true
                    // on every path that reaches it.
                    ArrayList al = Search(soclcnum, 4);
                    if (al.Count > 0)
                    {
                        if (!string.IsNullOrEmpty((string)al[0]))
                        {
                            // A match replaces the existing record. Its id comes from the 901$a
                            // line that GetRecord added to the found text.
                            return UpdateRecord(rec, GetRecordId((string)al[0], "901", "a"));
                        }

                        // No match falls back to creating a new record.
                        return UpdateRecord(rec, "");
                    }
                }
                else
                {
                    // The old field rows are removed before the rows are rebuilt under the same
                    // cid. CreateNewRecord then rewrites the MARC_DB row with that id instead of
                    // inserting one.
                    DeleteFromTables(id);
                    CreateNewRecord(rec, id);
                }

                return true;
            }
            catch (Exception e)
            {
                // CreateNewRecord rethrows after its rollback without closing gconn, so the
                // connection is closed here.
                this.Error_Message = e.ToString();
                if (gconn != null)
                {
                    gconn.Close();
                }
                return false;
            }
        }

        /// <summary>
        /// Removes the field rows of one record from all ten field tables, keyed by cid. The
        /// MARC_DB row itself is kept. These deletes commit on their own, before CreateNewRecord
        /// starts its transaction.
        /// </summary>
        private void DeleteFromTables(string id)
        {
            if (gconn == null)
            {
                this.gconn = MakeConnection(this.Database_Host);
            }
            gconn.Open();
            SQLiteCommand cmd = gconn.CreateCommand();
            // The parameter is bound once and reused as the command text changes. A non-numeric id
            // throws here, before anything is deleted.
            cmd.Parameters.AddWithValue("@cid", Convert.ToInt64(id));
            cmd.CommandText = "delete from T0xx  where cid = @cid";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "delete from T1xx where cid = @cid";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "delete from T2xx where cid = @cid";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "delete from T3xx where cid = @cid";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "delete from T4xx where cid = @cid";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "delete from T5xx where cid = @cid";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "delete from T6xx where cid = @cid";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "delete from T7xx where cid = @cid";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "delete from T8xx where cid = @cid";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "delete from T9xx where cid = @cid";
            cmd.ExecuteNonQuery();
            gconn.Close();
        }

        /// <summary>
        /// Parses record text line by line inside one transaction. A leader line starts a record
        /// and fixes its cid. Each field line adds rows to its table with a running fid. A blank
        /// line writes the collected text and title into the record's MARC_DB row. With an empty
        /// id, each leader inserts a new MARC_DB row; otherwise the given id is used.
        /// </summary>
        private void CreateNewRecord(string rec, string id = "")
        {
            int cid = 0;
            int fid = 0;
            string str;
            string[] parts;
            string raw = "";
            string title = "";
            string title_field = Title_Field;
            if (gconn == null)
            {
                this.gconn = MakeConnection(this.Database_Host);
            }
            gconn.Open();
            // All inserts and updates below commit together or roll back together.
            SQLiteTransaction transaction = gconn.BeginTransaction();
            try
            {
                SQLiteCommand mycommand = gconn.CreateCommand();
                SQLiteCommand mycommandF0 = gconn.CreateCommand();
                // createFieldCommand sets parameters by position, so they must be added in this
                // order: cid, fid, field, ind1, ind2, subfield, field_data. The same holds for
                // each of the ten tables.
                mycommandF0.CommandText = "INSERT INTO T0xx ( cid, fid, field, ind1, ind2, subfield, field_data ) VALUES (@cid, @fid, @field,@ind1, @ind2, @subfield, @field_data )";
                mycommandF0.Prepare();
                mycommandF0.Parameters.AddWithValue("@cid", 0);
                mycommandF0.Parameters.AddWithValue("@fid", 0);
                mycommandF0.Parameters.AddWithValue("@field", "");
                mycommandF0.Parameters.AddWithValue("@ind1", "");
                mycommandF0.Parameters.AddWithValue("@ind2", "");
                mycommandF0.Parameters.AddWithValue("@subfield", "");
                mycommandF0.Parameters.AddWithValue("@field_data", "");

                SQLiteCommand mycommandF1 = gconn.CreateCommand();
                mycommandF1.CommandText = "INSERT INTO T1xx ( cid, fid, field, ind1, ind2, subfield, field_data ) VALUES (@cid, @fid, @field,@ind1, @ind2, @subfield, @field_data )";
                mycommandF1.Prepare();
                mycommandF1.Parameters.AddWithValue("@cid", 0);
                mycommandF1.Parameters.AddWithValue("@fid", 0);
                mycommandF1.Parameters.AddWithValue("@field", "");
                mycommandF1.Parameters.AddWithValue("@ind1", "");
                mycommandF1.Parameters.AddWithValue("@ind2", "");
                mycommandF1.Parameters.AddWithValue("@subfield", "");
                mycommandF1.Parameters.AddWithValue("@field_data", "");

                SQLiteCommand mycommandF2 = gconn.CreateCommand();
                mycommandF2.CommandText = "INSERT INTO T2xx ( cid, fid, field, ind1, ind2, subfield, field_data ) VALUES (@cid, @fid, @field,@ind1, @ind2, @subfield, @field_data )";
                mycommandF2.Prepare();
                mycommandF2.Parameters.AddWithValue("@cid", 0);
                mycommandF2.Parameters.AddWithValue("@fid", 0);
                mycommandF2.Parameters.AddWithValue("@field", "");
                mycommandF2.Parameters.AddWithValue("@ind1", "");
                mycommandF2.Parameters.AddWithValue("@ind2", "");
                mycommandF2.Parameters.AddWithValue("@subfield", "");
                mycommandF2.Parameters.AddWithValue("@field_data", "");

                SQLiteCommand mycommandF3 = gconn.CreateCommand();
                mycommandF3.CommandText = "INSERT INTO T3xx ( cid, fid, field, ind1, ind2, subfield, field_data ) VALUES (@cid, @fid, @field,@ind1, @ind2, @subfield, @field_data )";
                mycommandF3.Prepare();
                mycommandF3.Parameters.AddWithValue("@cid", 0);
                mycommandF3.Parameters.AddWithValue("@fid", 0);
                mycommandF3.Parameters.AddWithValue("@field", "");
                mycommandF3.Parameters.AddWithValue("@ind1", "");
                mycommandF3.Parameters.AddWithValue("@ind2", "");
                mycommandF3.Parameters.AddWithValue("@subfield", "");
                mycommandF3.Parameters.AddWithValue("@field_data", "");

                SQLiteCommand mycommandF4 = gconn.CreateCommand();
                mycommandF4.CommandText = "INSERT INTO T4xx ( cid, fid, field, ind1, ind2, subfield, field_data ) VALUES (@cid, @fid, @field,@ind1, @ind2, @subfield, @field_data )";
                mycommandF4.Prepare();
                mycommandF4.Parameters.AddWithValue("@cid", 0);
                mycommandF4.Parameters.AddWithValue("@fid", 0);
                mycommandF4.Parameters.AddWithValue("@field", "");
                mycommandF4.Parameters.AddWithValue("@ind1", "");
                mycommandF4.Parameters.AddWithValue("@ind2", "");
                mycommandF4.Parameters.AddWithValue("@subfield", "");
                mycommandF4.Parameters.AddWithValue("@field_data", "");

                SQLiteCommand mycommandF5 = gconn.CreateCommand();
                mycommandF5.CommandText = "INSERT INTO T5xx ( cid,fid,  field, ind1, ind2, subfield, field_data ) VALUES (@cid, @fid, @field,@ind1, @ind2, @subfield, @field_data )";
                mycommandF5.Prepare();
                mycommandF5.Parameters.AddWithValue("@cid", 0);
                mycommandF5.Parameters.AddWithValue("@fid", 0);
                mycommandF5.Parameters.AddWithValue("@field", "");
                mycommandF5.Parameters.AddWithValue("@ind1", "");
                mycommandF5.Parameters.AddWithValue("@ind2", "");
                mycommandF5.Parameters.AddWithValue("@subfield", "");
                mycommandF5.Parameters.AddWithValue("@field_data", "");

                SQLiteCommand mycommandF6 = gconn.CreateCommand();
                mycommandF6.CommandText = "INSERT INTO T6xx ( cid, fid, field, ind1, ind2, subfield, field_data ) VALUES (@cid, @fid, @field,@ind1, @ind2, @subfield, @field_data )";
                mycommandF6.Prepare();
                mycommandF6.Parameters.AddWithValue("@cid", 0);
                mycommandF6.Parameters.AddWithValue("@fid", 0);
                mycommandF6.Parameters.AddWithValue("@field", "");
                mycommandF6.Parameters.AddWithValue("@ind1", "");
                mycommandF6.Parameters.AddWithValue("@ind2", "");
                mycommandF6.Parameters.AddWithValue("@subfield", "");
                mycommandF6.Parameters.AddWithValue("@field_data", "");

                SQLiteCommand mycommandF7 = gconn.CreateCommand();
                mycommandF7.CommandText = "INSERT INTO T7xx ( cid,fid, field, ind1, ind2, subfield, field_data ) VALUES (@cid, @fid, @field,@ind1, @ind2, @subfield, @field_data )";
                mycommandF7.Prepare();
                mycommandF7.Parameters.AddWithValue("@cid", 0);
                mycommandF7.Parameters.AddWithValue("@fid", 0);
                mycommandF7.Parameters.AddWithValue("@field", "");
                mycommandF7.Parameters.AddWithValue("@ind1", "");
                mycommandF7.Parameters.AddWithValue("@ind2", "");
                mycommandF7.Parameters.AddWithValue("@subfield", "");
                mycommandF7.Parameters.AddWithValue("@field_data", "");

                SQLiteCommand mycommandF8 = gconn.CreateCommand();
                mycommandF8.CommandText = "INSERT INTO T8xx ( cid,fid, field, ind1, ind2, subfield, field_data ) VALUES (@cid, @fid, @field,@ind1, @ind2, @subfield, @field_data )";
                mycommandF8.Prepare();
                mycommandF8.Parameters.AddWithValue("@cid", 0);
                mycommandF8.Parameters.AddWithValue("@fid", 0);
                mycommandF8.Parameters.AddWithValue("@field", "");
                mycommandF8.Parameters.AddWithValue("@ind1", "");
                mycommandF8.Parameters.AddWithValue("@ind2", "");
                mycommandF8.Parameters.AddWithValue("@subfield", "");
                mycommandF8.Parameters.AddWithValue("@field_data", "");

                SQLiteCommand mycommandF9 = gconn.CreateCommand();
                mycommandF9.CommandText = "INSERT INTO T9xx ( cid,fid, field, ind1, ind2, subfield, field_data ) VALUES (@cid, @fid, @field,@ind1, @ind2, @subfield, @field_data )";
                mycommandF9.Prepare();
                mycommandF9.Parameters.AddWithValue("@cid", 0);
                mycommandF9.Parameters.AddWithValue("@fid", 0);
                mycommandF9.Parameters.AddWithValue("@field", "");
                mycommandF9.Parameters.AddWithValue("@ind1", "");
                mycommandF9.Parameters.AddWithValue("@ind2", "");
                mycommandF9.Parameters.AddWithValue("@subfield", "");
                mycommandF9.Parameters.AddWithValue("@field_data", "");

                // Used only to create an empty MARC_DB row whose new rowid becomes the cid. The
                // title and text are filled in later by mainUpdateCommand.
                SQLiteCommand mainInsertCommand = gconn.CreateCommand();
                mainInsertCommand.CommandText = "INSERT INTO MARC_DB (title, marc) VALUES (@title, @marc)";
                mainInsertCommand.Prepare();
                mainInsertCommand.Parameters.AddWithValue("@title", "");
                mainInsertCommand.Parameters.AddWithValue("@marc", "");

                // Parameter order title, marc, id matches the positions updateControlCommand
                // writes to.
                SQLiteCommand mainUpdateCommand = gconn.CreateCommand();
                mainUpdateCommand.CommandText = "UPDATE MARC_DB SET title=@title, marc=@marc where id=@id";
                mainUpdateCommand.Prepare();
                mainUpdateCommand.Parameters.AddWithValue("@title", "");
                mainUpdateCommand.Parameters.AddWithValue("@marc", "");
                mainUpdateCommand.Parameters.AddWithValue("@id", 0);

                // Adding a newline before splitting gives the text a final empty line, so the last
                // record is flushed to MARC_DB even when the input has no trailing blank line.
                parts = (rec + "\n").Split("\n".ToCharArray());
                foreach (string part in parts)
                {
                    str = part;
                    if (str.Trim().Length > 0)
                    {
                        // A line starting with "=ldr" in any letter case starts a new record and
                        // resets fid, so field numbering begins again at 1.
                        if (str.ToLower().StartsWith("=ldr"))     //======================================= is leader
                        {
                            fid = 0;
                            if (id == "")
                            {
                                // Inserts an empty row, then reads last_insert_rowid() on the same
                                // connection to get the cid used for every row of this record.
                                mainInsertCommand = createControlCommand(mainInsertCommand, "MARC_DB", -1);
                                mainInsertCommand.ExecuteNonQuery();
                                mycommand.CommandText = "SELECT last_insert_rowid()";
                                SQLiteDataReader data = mycommand.ExecuteReader();
                                if (data.HasRows)
                                {
                                    data.Read();
                                    cid = Convert.ToInt32(data.GetValue(0).ToString());
                                }
                                data.Close();

                            }
                            else
                            {
                                // When replacing a record, the given id is the cid. A non-numeric
                                // id throws here and rolls back the whole transaction.
                                cid = Convert.ToInt32(id);
                            }
                            // The leader is stored as field "ldr" with fid 0 in T0xx. Its data
                            // starts at character 6, after "=LDR" and two spaces.
                            mycommandF0 = createFieldCommand(mycommandF0, "T0xx", cid, fid, "ldr", "", "", "", str.Substring(6));
                            mycommandF0.ExecuteNonQuery();

                        }
                        else
                        {
                            fid = fid + 1;
                            string field = string.Empty;
                            // The title is taken from any line whose tag matches the first three
                            // characters of Title_Field. It is everything after the first "$" and
                            // its code letter, so "=245  10$aMy title$cby X" gives "My title$cby
                            // X".
                            if (str.StartsWith("=" + title_field.Substring(0, 3)))
                            {
                                if (str.IndexOf("$") > -1 && str.IndexOf("$") + 2 < str.Length)
                                {
                                    title = str.Substring(str.IndexOf("$") + 2);
                                }
                                else
                                {
                                    title = str;
                                }
                            }

                            // Characters 1 to 3 are the tag. A non-blank line of four or fewer
                            // characters leaves field empty, so field.Substring in the switch
                            // below throws and the transaction rolls back.
                            if (str.Length > 4)
                            {
                                field = str.Substring(1, 3);
                            }

                            string table = "";
                            string ind1 = "";
                            string ind2 = "";
                            SQLiteCommand currentCommand;

                            // Tags 000 to 009 are control fields and store no indicators.
                            if (IsNumeric(field, "") && Convert.ToInt32(field) < 10)
                            {
                                ind1 = "";
                                ind2 = "";
                            }
                            else if (str.Length > 8)
                            {
                                // For "=245  10$a..." the indicators are "1" at position 6 and "0"
                                // at position 7. Lines of eight characters or fewer keep empty
                                // indicators.
                                ind1 = str.Substring(6, 1);
                                ind2 = str.Substring(7, 1);
                            }
                            // The first digit of the tag picks the table and its prepared command.
                            // Any other first character, such as a letter, goes to T9xx.
                            switch (field.Substring(0, 1))
                            {
                                case "0":
                                    table = "T0xx";
                                    currentCommand = mycommandF0;
                                    break;
                                case "1":
                                    table = "T1xx";
                                    currentCommand = mycommandF1;
                                    break;
                                case "2":
                                    table = "T2xx";
                                    currentCommand = mycommandF2;
                                    break;
                                case "3":
                                    table = "T3xx";
                                    currentCommand = mycommandF3;
                                    break;
                                case "4":
                                    table = "T4xx";
                                    currentCommand = mycommandF4;
                                    break;
                                case "5":
                                    table = "T5xx";
                                    currentCommand = mycommandF5;
                                    break;
                                case "6":
                                    table = "T6xx";
                                    currentCommand = mycommandF6;
                                    break;
                                case "7":
                                    table = "T7xx";
                                    currentCommand = mycommandF7;
                                    break;
                                case "8":
                                    table = "T8xx";
                                    currentCommand = mycommandF8;
                                    break;
                                default:
                                    table = "T9xx";
                                    currentCommand = mycommandF9;
                                    break;
                            }

                            if (str.IndexOf("$") > -1)
                            {
                                // "=245  10$aMy title$cby X" splits into "=245  10", "aMy title"
                                // and "cby X". Each piece after the first becomes one row:
                                // subfield "a" with data "My title", then subfield "c" with data
                                // "by X", all sharing the line's fid.
                                parts = str.Split("$".ToCharArray());
                                for (int i = 1; i < parts.Length; i++)
                                {
                                    // An empty piece, produced by "$$" or a trailing "$", is
                                    // stored as subfield "$" with data "$". This lets the
                                    // Substring calls below work.
                                    if (parts[i].Length < 1)
                                    {
                                        parts[i] = "$$";
                                    }
                                    currentCommand = createFieldCommand(currentCommand, table, cid, fid, field, ind1, ind2, parts[i].Substring(0, 1), parts[i].Substring(1));
                                    currentCommand.ExecuteNonQuery();
                                }
                            }
                            else
                            {
                                // Lines without "$" keep their data from character 6 onward.
                                // Shorter lines are replaced by a marker line. The replacement
                                // happens after field was taken from the original line, so the row
                                // keeps its original tag and table, and the marker text also goes
                                // into raw.
                                if (str.Length < 7)
                                {
                                    str = "=EEE  Data Error";
                                }
                                currentCommand = createFieldCommand(currentCommand, table, cid, fid, field, ind1, ind2, "", str.Substring(6));
                                currentCommand.ExecuteNonQuery();

                            }
                        }
                        // raw collects the record's lines, including the leader, exactly as
                        // processed. This becomes the stored text that GetRecord returns.
                        raw = raw + str + "\n";
                    }
                    else
                    {
                        // A blank line ends a record. Its collected text and the last seen title
                        // are written to the MARC_DB row for cid. Consecutive blank lines find raw
                        // empty and write nothing.
                        if (raw.Trim().Length > 0)
                        {

                            mainUpdateCommand = updateControlCommand(mainUpdateCommand, "MARC_DB", cid, title, raw);
                            mainUpdateCommand.ExecuteNonQuery();


                        }
                        raw = "";
                    }
                }

                // Commit happens only after every line has been processed.
                transaction.Commit();
            }
            catch
            {
                // Rollback undoes every MARC_DB and field row written in this call, then the
                // exception is rethrown to UpdateRecord.
                transaction.Rollback();
                throw;
            }
            // Reached only on success. On the rethrow path, UpdateRecord's catch closes the
            // connection.
            gconn.Close();
        }

        /// <summary>
        /// Returns true when s is non-empty and each character is a number, or appears in a
        /// non-blank allowed list. For example, "245" gives true, while "2a5" and "" give false.
        /// </summary>
        private bool IsNumeric(string s, string allowed = "")
        {
            if (string.IsNullOrEmpty(s))
            {
                return false;
            }

            for (int i = 0; i < s.Length; i++)
            {
                if (!Char.IsNumber(s[i]))
                {
                    if (allowed.Trim().Length != 0)
                    {
                        if (allowed.IndexOf(s[i]) == -1)
                            return false;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Takes record text as GetRecord returns it and checks only the first line that starts
        /// with "=" plus field. It returns the text after the first piece that begins with
        /// subfield. A line with no such piece, or no matching line, returns "".
        /// </summary>
        public string GetRecordId(string xml, string field, string subfield)
        {
            foreach (string line in xml.Split("\n".ToCharArray()))
            {
                if (line.StartsWith("=" + field))
                {
                    // The "\r" is trimmed because GetRecord turns line breaks into
                    // Environment.NewLine, and on Windows that leaves "\r" at the end of each
                    // piece split on "\n".
                    string[] parts = line.TrimEnd("\r".ToCharArray()).Split("$".ToCharArray());
                    for (int i = 1; i < parts.Length; i++)
                    {
                        if (parts[i].StartsWith(subfield))
                        {
                            string value = parts[i].Substring(subfield.Length);
                            // Removes the "me" prefix GetRecord puts before the id. For example,
                            // the piece "ame42" with subfield "a" gives "me42", then "42".
                            return value.StartsWith("me") ? value.Substring(2) : value;
                        }
                    }
                    return "";
                }
            }
            return "";
        }

        /// <summary>
        /// Fills mainUpdateCommand by position with title, MARC text and row id, in the order its
        /// parameters were added. table is not used.
        /// </summary>
        private SQLiteCommand updateControlCommand(SQLiteCommand command, String table, int index, String title, String MARC)
        {
            command.Parameters[0].Value = title;
            command.Parameters[1].Value = MARC;
            command.Parameters[2].Value = index;
            return command;
        }

        /// <summary>
        /// With index -1, only the first two parameters are set, as title and MARC text. This
        /// matches mainInsertCommand's two parameters, and it is the only way CreateNewRecord calls
        /// it.
        /// </summary>
        private SQLiteCommand createControlCommand(SQLiteCommand command, String table, int index, String title = "", String MARC = "")
        {
            if (index != -1)
            {
                command.Parameters[0].Value = index;
                command.Parameters[1].Value = title;
                command.Parameters[2].Value = MARC;
            }
            else
            {
                command.Parameters[0].Value = title;
                command.Parameters[1].Value = MARC;
            }
            return command;
        }

        private SQLiteCommand createFieldCommand(SQLiteCommand command, string table, int index, string field, string subfield, string field_data)
        {
            command.Parameters[0].Value = index;
            command.Parameters[1].Value = field;
            command.Parameters[2].Value = subfield;
            command.Parameters[3].Value = field_data;
            return command;
        }

        /// <summary>
        /// Writes all seven values by position, matching the order of the field-table insert
        /// parameters: cid, fid, tag, two indicators, subfield code and data. It returns the same
        /// command so the caller can run it.
        /// </summary>
        private SQLiteCommand createFieldCommand(SQLiteCommand command, string table, int index, int findex, string field, string ind1, string ind2, string subfield, string field_data)
        {
            command.Parameters[0].Value = index;
            command.Parameters[1].Value = findex;
            command.Parameters[2].Value = field;
            command.Parameters[3].Value = ind1;
            command.Parameters[4].Value = ind2;
            command.Parameters[5].Value = subfield;
            command.Parameters[6].Value = field_data;
            return command;
        }
    }
}
