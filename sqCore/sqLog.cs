using System;
using System.Collections.Generic;
using MongoDB.Bson.Serialization.Attributes;

namespace sqCore
{
    /// <summary>
    /// One entry of the Logs collection; its _id is given by the server and not read back.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class sqLog
    {
        public DateTime Time { get; set; }
        public string TaskName { get; set; }
        public string LogMessage { get; set; }
        public string Params { get; set; }
        public List<string> Debug { get; set; }
        public int Level { get; set; }
        public bool IsError { get; set; }
    }
}
