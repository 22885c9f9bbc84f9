/*
 * Holds the documents a query job read, in Params.
 */
using System.Collections.Generic;

namespace sqCore
{
    public class sqQueryTreeResult<T>
    {
        public List<T> Params { get; set; }
    }
}
