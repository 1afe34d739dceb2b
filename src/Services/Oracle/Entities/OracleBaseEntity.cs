/*
 * Declares an empty class that adds no members, state or behavior.
 */
namespace Melnoren.Apis.Services.Oracle.Entities
{
    public class OracleBaseEntity
    {
    }
}
