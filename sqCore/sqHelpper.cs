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
    }
}
