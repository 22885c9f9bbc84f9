/*
 * Runs one write on a collection of DB, chosen by Command. Document is cast to the type argument
 * of executeJob, so T must be the type the caller stored, as sqLogger does with sqLog.
 */
using MongoDB.Bson;
using MongoDB.Driver;

namespace sqCore
{
    /// <summary>
    /// Writes to a collection: insert stores Document, update replaces the document matching
    /// Query with Document, delete removes every document matching Query.
    /// </summary>
    public class sqMongoNonQueryJob
    {
        public sqDB DB { get; set; }
        public sqHelpper.MongoCommand Command { get; set; }
        public string Collection { get; set; }
        public BsonDocument Query { get; set; }
        public object Document { get; set; }

        public sqMongoNonQueryJob(sqDB DB, sqHelpper.MongoCommand Command, string Collection, BsonDocument Query, object Document = null)
        {
            this.DB = DB;
            this.Command = Command;
            this.Collection = Collection;
            this.Query = Query;
            this.Document = Document;
        }

        public void executeJob<T>()
        {
            IMongoCollection<T> MongoCollection = this.DB.getMongoDatabase().GetCollection<T>(this.Collection);
            switch (this.Command)
            {
                case sqHelpper.MongoCommand.insert:
                    // A Document that is not a T makes this cast throw.
                    MongoCollection.InsertOne((T)this.Document);
                    break;
                case sqHelpper.MongoCommand.update:
                    // Only the first matching document is replaced; with no match nothing changes,
                    // as no upsert option is passed.
                    MongoCollection.ReplaceOne(this.Query, (T)this.Document);
                    break;
                case sqHelpper.MongoCommand.delete:
                    // Every match goes; an empty Query document removes the whole collection.
                    MongoCollection.DeleteMany(this.Query);
                    break;
            }
        }
    }
}
