using MongoDB.Bson;
using MongoDB.Bson.IO;

namespace sqCore
{
    public static class sqHelpper
    {
        public enum SortType { Ascending, Descending }

        public enum MongoCommand { insert, update, delete }

        /// <summary>
        /// The unit a task's NextValue counts in between two runs.
        /// </summary>
        public enum NextType { mins, hours, days }

        /// <summary>
        /// The task as indented JSON, which BsonSerializer.Deserialize&lt;sqTask&gt; reads back.
        /// </summary>
        public static string GetTaskJsonPreaty(sqTask Task)
        {
            return Task.ToJson(new JsonWriterSettings { Indent = true });
        }
    }
}
