/*
 * Keeps a list of saved SQLList connections in one XML file in isolated storage, which is read and
 * written whole with XmlSerializer. Each helper loads the full list with Deserailize, then
 * searches it with CompareTo, which matches on server name plus database name, and then writes the
 * full list back with Serialize. Serialize opens the file with FileMode.Truncate, which needs the
 * file to exist. Deserailize opens it with OpenOrCreate and so creates it, which is why the save
 * and delete paths read before they write.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.IO.IsolatedStorage;
using System.Xml.Serialization;

namespace RalreVan.SQLLibrary
{
    [Serializable]
    public class SQLListSaved
    {
        /// <summary>
        /// Written as an XML array of SQLList elements, each carrying its connection string without
        /// the password.
        /// </summary>
        [XmlArrayAttribute]
        public List<SQLList> ListSaved { get; set; }
        private const string ISOLATED_STORAGEFILE = "SQLIndexer_SavedConnections.xml";

        public SQLListSaved()
        {
            ListSaved = new List<SQLList>();
        }

        public static SQLListSaved Deserailize()
        {
            SQLListSaved sqlListSaved = new SQLListSaved();
            using (IsolatedStorageFileStream isoStrFileStrm = new IsolatedStorageFileStream(ISOLATED_STORAGEFILE, FileMode.OpenOrCreate, FileAccess.Read))
            {
                XmlSerializer deSerializer = new XmlSerializer(typeof(SQLListSaved));
                // An empty file, such as one just created by OpenOrCreate, has no root element and
                // would fail to deserialize, so it yields the empty list built above instead.
                if (isoStrFileStrm.Length > 0)
                {
                    using (TextReader textReader = new StreamReader(isoStrFileStrm))
                    {
                        sqlListSaved = (SQLListSaved)deSerializer.Deserialize(textReader);
                    }
                }
            }
            return sqlListSaved;
        }

        public static void Serialize(SQLListSaved sqlListSaved)
        {
            using (IsolatedStorageFileStream isoStrFileStrm = new IsolatedStorageFileStream(ISOLATED_STORAGEFILE, FileMode.Truncate, FileAccess.Write))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(SQLListSaved));
                using (TextWriter textWriter = new StreamWriter(isoStrFileStrm))
                {
                    serializer.Serialize(textWriter, sqlListSaved);
                }
            }
        }

        public static void SaveSQLList(SQLList sqlList)
        {
            // An entry whose connection string lacks a server name or a database name is not
            // stored, and nothing is reported.
            if (!String.IsNullOrEmpty(sqlList.SQLServerName) && !String.IsNullOrEmpty(sqlList.SQLDatabaseName))
            {
                bool wasFound = false;
                SQLListSaved sqlListSaved = SQLListSaved.Deserailize();
                if (sqlListSaved == null || sqlListSaved.ListSaved.Count == 0)
                {
                    if (sqlListSaved == null)
                    {
                        sqlListSaved = new SQLListSaved();
                    }
                    sqlListSaved.ListSaved.Add(sqlList);
                } else {
                    for (int i = 0; i < sqlListSaved.ListSaved.Count; i++)
                    {
                        SQLList list = sqlListSaved.ListSaved[i];
                        // A match on server and database replaces the old entry in place, so the
                        // list keeps one entry per pair. For example, saving srv1/Sales with a new
                        // login overwrites the earlier srv1/Sales entry at the same position.
                        if (list.CompareTo(sqlList) == 0)
                        {
                            sqlListSaved.ListSaved[i] = sqlList;
                            wasFound = true;
                            break;
                        }
                    }
                    if (!wasFound)
                    {
                        sqlListSaved.ListSaved.Add(sqlList);
                    }
                }
                SQLListSaved.Serialize(sqlListSaved);
            }
        }

        public static void DeleteSQLList(SQLList sqlList)
        {
            SQLListSaved sqlListSaved = SQLListSaved.Deserailize();
            if (sqlListSaved != null && sqlListSaved.ListSaved.Count != 0)
            {
                for (int i = 0; i < sqlListSaved.ListSaved.Count; i++)
                {
                    SQLList list = sqlListSaved.ListSaved[i];
                    if (list.CompareTo(sqlList) == 0)
                    {
                        // Only the first match is removed. The file is rewritten below even when
                        // nothing matched.
                        sqlListSaved.ListSaved.RemoveAt(i);
                        break;
                    }
                }
            }
            Serialize(sqlListSaved);
        }

        public static bool ContainsSQLList(SQLList sqlList)
        {
            bool wasFound = false;
            SQLListSaved sqlListSaved = SQLListSaved.Deserailize();
            if (sqlListSaved != null && sqlListSaved.ListSaved.Count != 0)
            {
                for (int i = 0; i < sqlListSaved.ListSaved.Count; i++)
                {
                    SQLList list = sqlListSaved.ListSaved[i];
                    if (list.CompareTo(sqlList) == 0)
                    {
                        wasFound = true;
                        break;
                    }
                }
            }
            return wasFound;
        }
    }
    
}
