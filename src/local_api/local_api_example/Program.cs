/*
 * This command-line front end reads a verb as the first argument and a database path as the
 * second, then maps the verb to one Bib_Actions call. Authorize must succeed before any verb runs.
 * An unknown verb, too few arguments, or a bad search type or parameter prints Usage and returns
 * 1. A false result from Authorize or from the verb's call prints Error_Message and also returns
 * 1; otherwise the program returns 0.
 */
using System;
using System.Collections;
using System.Data.SQLite;
using System.IO;
using local_api;

namespace local_api_example
{
    // Does the part of MarcEdit, the program that loads local_api: creates Bib_Actions, sets it up and makes one call.
    public class Program
    {
        private const String Usage = "usage: local_api_example createdb <db> [schema file] | add <db> <records file> | search <db> <title|author|isbn|keyword|control> <text> | get <db> <id> | update <db> <records file> | update-control <db> <control number> <records file> | sql <db> <select> | sql-update <db> <statement> [@name=value ...]";

        public static int Main(string[] args)
        {
            // The counts array runs parallel to verbs and includes the verb itself. For example,
            // "search" needs 4 arguments: the verb, db, type and text. "createdb" needs only 2
            // because its schema file is optional.
            string[] verbs = { "createdb", "add", "search", "get", "update", "update-control", "sql", "sql-update" };
            int[] counts = { 2, 3, 4, 3, 3, 4, 3, 3 };
            int verb = args.Length > 0 ? Array.IndexOf(verbs, args[0]) : -1;
            // The -1 test short-circuits, so counts is never indexed with -1.
            if (verb == -1 || args.Length < counts[verb])
            {
                Console.Error.WriteLine(Usage);
                return 1;
            }

            string db = args[1];
            Bib_Actions bib = new Bib_Actions();
            bib.Database_Host = db;
            bool ok = bib.Authorize(db, "");
            if (ok)
            {
                switch (args[0])
                {
                    case "createdb":
                        ok = args.Length > 2 ? bib.CreateDatabase(db, File.ReadAllText(args[2])) : bib.CreateDatabase(db);
                        break;
                    case "add":
                        ok = bib.CreateRecord(File.ReadAllText(args[2]));
                        break;
                    case "search":
                        // A type's position in this array is the itype passed to Search, so title
                        // is 0 and control is 4.
                        int itype = Array.IndexOf(new string[] { "title", "author", "isbn", "keyword", "control" }, args[2]);
                        if (itype == -1)
                        {
                            Console.Error.WriteLine(Usage);
                            return 1;
                        }
                        foreach (string record in bib.Search(args[3], itype))
                        {
                            // A search that finds nothing returns one empty string, which this
                            // check skips.
                            if (record != "")
                            {
                                Console.WriteLine(record);
                                Console.WriteLine();
                            }
                        }
                        break;
                    case "get":
                        // "get" and "search" leave ok true, so they exit 0 even when nothing is
                        // found.
                        SQLiteConnection conn = bib.MakeConnection(db);
                        conn.Open();
                        Console.WriteLine(bib.GetRecord(conn, args[2]));
                        Console.WriteLine();
                        conn.Close();
                        break;
                    case "update":
                        string text = File.ReadAllText(args[2]);
                        // The id comes from the file's own 901 $a. That field is present in output
                        // from "get" or "search", but GetRecordId returns "" for a file without
                        // it.
                        ok = bib.UpdateRecord(text, bib.GetRecordId(text, "901", "a"));
                        break;
                    case "update-control":
                        // For this verb the control number comes before the file, so the file is
                        // args[3].
                        ok = bib.UpdateRecord(File.ReadAllText(args[3]), "", false, args[2]);
                        break;
                    case "sql":
                        Hashtable found = bib.SearchSQL(db, args[2]);
                        if (found.Count > 0)
                        {
                            Console.WriteLine("display: " + found["display"]);
                            Console.WriteLine("normalized: " + found["normalized"]);
                            Console.WriteLine("uri: " + found["uri"]);
                        }
                        break;
                    case "sql-update":
                        Hashtable parameters = new Hashtable();
                        for (int i = 3; i < args.Length; i++)
                        {
                            // Only the first "=" splits each argument, so "@uri=a=b" gives the key
                            // "@uri" and the value "a=b".
                            int equals = args[i].IndexOf("=");
                            // A result of -1 means there is no "=", and 0 means the name is empty;
                            // both are rejected.
                            if (equals < 1)
                            {
                                Console.Error.WriteLine(Usage);
                                return 1;
                            }
                            // The indexer lets a later repeat of the same name overwrite the
                            // earlier value instead of throwing.
                            parameters[args[i].Substring(0, equals)] = args[i].Substring(equals + 1);
                        }
                        ok = bib.UpdateSQL(db, args[2], parameters);
                        break;
                }
            }

            if (!ok)
            {
                Console.Error.WriteLine(bib.Error_Message);
                return 1;
            }
            return 0;
        }
    }
}
