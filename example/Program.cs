/*
 * Lists the SQL Server instances it finds and the databases of the given instance. It then
 * connects to the database named in args[3] and saves that connection, printing every saved one.
 * Next it lists the indexes whose fragmentation is at or above the threshold, rebuilds or
 * reorganises each of them, and lists them again so the change can be seen.
 */
using System;
using System.Collections.Generic;

namespace RalreVan.SQLLibrary.Example
{
    // Arguments: instance user password database threshold
    public class Program
    {
        public static void Main(string[] args)
        {
            // With fewer than five arguments an IndexOutOfRangeException is thrown here or on the
            // next line, before anything is printed.
            string instance = args[0], user = args[1], password = args[2];
            int threshold = int.Parse(args[4]);
            Console.WriteLine("Instances: " + String.Join(", ", SQLList.GetSqlInstances()));
            Console.WriteLine("Databases: " + String.Join(", ", SQLList.GetSQLDatabase(instance, false, user, password)));
            SQLList sqlList = new SQLList();
            Exception exception;
            string connectionString;
            // With the last flag false, a failed connection returns false with the error in
            // exception instead of throwing, so exception is read only on that path.
            if (!sqlList.CanConnect(instance, false, user, password, args[3], 15, false, out exception, out connectionString))
            {
                Console.WriteLine(exception.Message);
                return;
            }
            // Only a connection that CanConnect accepted reaches the saved list.
            SQLListSaved.SaveSQLList(sqlList);
            foreach (SQLList saved in SQLListSaved.Deserailize().ListSaved)
            {
                Console.WriteLine("Saved: " + saved.DisplaySQLConn);
            }
            foreach (IndexInfo index in PrintIndices(sqlList, threshold))
            {
                // Fragmentation of 30 % or more is rebuilt and anything lower is reorganised, so
                // 45.5 gives a rebuild and 12 a reorganise.
                if (index.AvgFragPct >= 30)
                {
                    sqlList.ReBuildIndex(index);
                } else {
                    sqlList.ReorganiseIndex(index);
                }
            }
            // The returned list is not used; the call only prints the fragmentation after the
            // maintenance.
            PrintIndices(sqlList, threshold);
        }

        /// <summary>
        /// Returns the list it printed, so Main acts on exactly the indexes shown.
        /// </summary>
        private static List<IndexInfo> PrintIndices(SQLList sqlList, int threshold)
        {
            List<IndexInfo> indices = sqlList.GetIndices(threshold);
            Console.WriteLine(String.Format("Indexes at or above {0} %:", threshold));
            foreach (IndexInfo index in indices)
            {
                Console.WriteLine(String.Format("  {0} {1} {2} %", index.TableName, index.Name, index.AvgFragPct));
            }
            return indices;
        }
    }
}
