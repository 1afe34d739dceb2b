/*
 * Stateless marker for a property or field, allowed once per member; code that reflects on it
 * decides its effect.
 */
using System;

namespace Melnoren.Apis.Logs.Attributes
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    public class JsonExcludeAttribute : Attribute
    {
        public JsonExcludeAttribute()
        {
        }
    }
}
