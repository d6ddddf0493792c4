/*
 * Holds one index's fragmentation row as GetIndices reads it, plus a Selected flag that starts
 * false.
 */
namespace RalreVan.SQLLibrary
{
    public class IndexInfo
    {
        public int ObjectId { get; set; }
        public string TableName { get; private set; }
        /// <summary>
        /// The constructor does not take this value; GetIndices sets it afterwards, and it becomes
        /// the schema part of the ALTER INDEX target.
        /// </summary>
        public string SchemaName { get; set; }
        public int IndexId { get; set; }
        public string Name { get; set; }
        public decimal AvgFragPct { get; set; }
        public bool Selected { get; set; }

        public IndexInfo(int objectId, string tableName, int indexId, string name, decimal avgFragPct)
        {
            Selected = false;
            ObjectId = objectId;
            TableName = tableName;
            IndexId = indexId;
            Name = name;
            AvgFragPct = avgFragPct;
        }
    }
}
