/*
 * Builds a serializable exception whose Czech message says a property was missing from the
 * database result, appending the given IndexOutOfRangeException's text and the entity type's name.
 */
using System;
using System.Runtime.Serialization;

namespace PrireNix.Database
{
    [Serializable]
    public class PropertyResultNotFoundException : Exception
    {
        public PropertyResultNotFoundException(IndexOutOfRangeException ex, Type entityType)
            : base("Ve výsledku z DB se nepodařilo najít některou z properties: " + ex + ", EntityType=" + entityType.Name)
        { }

        protected PropertyResultNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
