/*
 * Endpoint marker; the logging filters skip requests whose metadata holds exactly this type.
 */
using System;

namespace Melnoren.Apis.Logs.Attributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class NoLogAttribute : Attribute
    {
        public NoLogAttribute()
        {
        }
    }
}
