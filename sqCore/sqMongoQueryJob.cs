using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;

namespace sqCore
{
    /// <summary>
    /// Reads the documents of a collection that match Query (all of them when it is null) as T.
    /// </summary>
    public class sqMongoQueryJob<T>
    {
        public sqDB DB { get; set; }
        public string Collection { get; set; }
        public BsonDocument Query { get; set; }
        public sqQueryTreeResult<T> QueryResult { get; set; }

        public sqMongoQueryJob(sqDB DB, string Collection, BsonDocument Query = null)
        {
            this.DB = DB;
            this.Collection = Collection;
            this.Query = Query;
        }

        /// <summary>
        /// Limit 0 takes every document; SortBy null leaves them unsorted.
        /// </summary>
        public void executeJob(int Limit, int Skip, string[] SortBy, sqHelpper.SortType Sort)
        {
            IFindFluent<T, T> Find = this.DB.getMongoDatabase().GetCollection<T>(this.Collection)
                .Find(this.Query ?? new BsonDocument());
            if (SortBy != null)
                Find = Find.Sort(new BsonDocument(SortBy.Select(Field =>
                    new BsonElement(Field, Sort == sqHelpper.SortType.Ascending ? 1 : -1))));
            this.QueryResult = new sqQueryTreeResult<T> { Params = Find.Skip(Skip).Limit(Limit).ToList() };
        }
    }
}
