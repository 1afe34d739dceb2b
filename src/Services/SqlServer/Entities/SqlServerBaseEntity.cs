/*
 * Empty common base class, with a parameterless constructor, for SQL Server entity types.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Melnoren.Apis.Services.SqlServer.Entities
{
    public class SqlServerBaseEntity
    {
        public SqlServerBaseEntity()
        {
        }
    }
}
