/*
 * Takes a database path and names from the command line, opens the database through the shared
 * Sqlite instance, adds each name not yet stored under the next free ID, then prints the rows and
 * closes.
 */
using System;
using System.Data;

namespace ZalneNex.Db.Example
{
    public class Program
    {
        // Usage: example <file.db> <name> [<name> ...]
        // Adds each name not yet in the table Item, then prints every row.
        public static void Main(string[] args)
        {
            Sqlite db = Sqlite.Instance;
            if (!db.OpenDb(args[0]))
                Environment.Exit(1);
            db.ExecuteNonQuery("create table if not exists Item(ID integer, Name text)");

            for (int n = 1; n < args.Length; n++)
            {
                if (!Sqlite.IsExistToAdd("Item", "Name", args[n]))
                    db.ExecuteNonQuery("insert into Item(ID, Name) values(?, ?)", Sqlite.GetMaxID("Item") + 1, args[n]);
            }

            DataTable dt = db.ExecuteForTable("select ID, Name from Item order by ID");
            foreach (DataRow row in dt.Rows)
                Console.WriteLine("{0} {1}", row["ID"], row["Name"]);

            db.CloseDb();
        }
    }
}
