/*
 * Wraps a string-keyed object dictionary, created empty per instance.
 */
using System.Collections.Generic;

namespace PwbServerAddin.Base
{
    class ArasCache
    {
        public IDictionary<string, object> Cache = new Dictionary<string, object>();
    }
}
