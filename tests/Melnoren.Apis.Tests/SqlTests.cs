using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Melnoren.Apis.Services.Oracle;
using Melnoren.Apis.Services.Oracle.Entities;
using Melnoren.Apis.Services.Oracle.Repositories;
using Melnoren.Apis.Services.Oracle.Repositories.Abstracts;
using Melnoren.Apis.Services.Oracle.UnitOfWork;
using Melnoren.Apis.Services.SqlServer;
using Melnoren.Apis.Services.SqlServer.Entities;
using Melnoren.Apis.Services.SqlServer.Repositories;
using Melnoren.Apis.Services.SqlServer.Repositories.Abstracts;
using Melnoren.Apis.Services.SqlServer.UnitOfWork;
using Melnoren.Commons.Exceptions;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Oracle.ManagedDataAccess.Client;

namespace Melnoren.Apis.Tests;

// Every SqlServerBaseEntity / OracleBaseEntity subclass is mapped into every context, so each test
// database gets all three tables of its kind: a keyed one, a keyless one and one whose names need
// quoting.
[Table("SqlItems")]
public class SqlItem : SqlServerBaseEntity
{
    [Key] public int Id { get; set; }
    public string Name { get; set; } = "";
    public int Qty { get; set; }
}

public class SqlItemRow : SqlServerBaseEntity
{
    public string Name { get; set; } = "";
}

[Table("sales.Orders")]
public class SqlOrder : SqlServerBaseEntity
{
    [Key] public int Id { get; set; }
    [Column("unit.price")] public int Price { get; set; }
}

[Table("OrclItems")]
public class OrclItem : OracleBaseEntity
{
    [Key] public int Id { get; set; }
    public string Name { get; set; } = "";
    public int Qty { get; set; }
}

public class OrclItemRow : OracleBaseEntity
{
    public string Name { get; set; } = "";
}

[Table("sales.Orders")]
public class OrclOrder : OracleBaseEntity
{
    [Key] public int Id { get; set; }
    [Column("unit\"price")] public int Price { get; set; }
}

/// <summary>
/// Jobs 18 and 19: the SQL Server and Oracle registrations of UseMelnoren, and their repositories
/// and units of work run on SQLite in place of the servers.
/// </summary>
public class SqlTests
{
    [Fact]
    public async Task SqlServer_section_registers_pooled_context_repositories_and_unit_of_work()
    {
        await using var app = await TestHost.StartAsync(new()
        {
            ["databaseMain:ConnectionString"] = "Server=127.0.0.1;Database=x;",
            ["databaseMain:PoolSize"] = "4",
            ["database:dbfarmuser"] = "farm",
            ["database:dbfarmpassword"] = "secret"
        });

        SqlServerDbContext first;
        using (var scope = app.Services.CreateScope())
        {
            first = scope.ServiceProvider.GetRequiredService<SqlServerDbContext>();
            Assert.Equal("Microsoft.EntityFrameworkCore.SqlServer", first.Database.ProviderName);
            var connection = new SqlConnectionStringBuilder(first.Database.GetConnectionString());
            Assert.Equal(("127.0.0.1", "x", "farm", "secret"), (connection.DataSource, connection.InitialCatalog, connection.UserID, connection.Password));

            var repository = scope.ServiceProvider.GetRequiredService<ISqlServerRepository<SqlItem>>();
            Assert.IsType<SqlServerRepository<SqlItem>>(repository);
            Assert.Same(first, await repository.GetDbContextAsync());
            Assert.Same(first, await scope.ServiceProvider.GetRequiredService<SqlServerRepository<SqlItem>>().GetDbContextAsync());
            Assert.IsType<SqlUnitOfWork>(scope.ServiceProvider.GetRequiredService<ISqlUnitOfWork>());
        }

        // Pooled: the next scope leases the instance the first one gave back.
        using (var scope = app.Services.CreateScope())
        {
            Assert.Same(first, scope.ServiceProvider.GetRequiredService<SqlServerDbContext>());
        }
    }

    [Fact]
    public async Task Oracle_section_registers_pooled_context_repositories_and_unit_of_work()
    {
        await using var app = await TestHost.StartAsync(new()
        {
            ["OrclDbW4ConnectionInfoMain:ConnectionString"] = "Data Source=127.0.0.1:1521/x;",
            ["OrclDbW4ConnectionInfoMain:PoolSize"] = "4",
            ["OrclDbW4ConnectionInfo:UserID"] = "w4",
            ["OrclDbW4ConnectionInfo:Password"] = "secret"
        });

        OracleDbContext first;
        using (var scope = app.Services.CreateScope())
        {
            first = scope.ServiceProvider.GetRequiredService<OracleDbContext>();
            Assert.Equal("Oracle.EntityFrameworkCore", first.Database.ProviderName);
            var connection = new OracleConnectionStringBuilder(first.Database.GetConnectionString());
            Assert.Equal(("127.0.0.1:1521/x", "w4", "secret"), (connection.DataSource, connection.UserID, connection.Password));

            var repository = scope.ServiceProvider.GetRequiredService<IOracleRepository<OrclItem>>();
            Assert.IsType<OracleRepository<OrclItem>>(repository);
            Assert.Same(first, await repository.GetDbContextAsync());
            Assert.Same(first, await scope.ServiceProvider.GetRequiredService<OracleRepository<OrclItem>>().GetDbContextAsync());
            Assert.IsType<OracleUnitOfWork>(scope.ServiceProvider.GetRequiredService<IOracleUnitOfWork>());
        }

        using (var scope = app.Services.CreateScope())
        {
            Assert.Same(first, scope.ServiceProvider.GetRequiredService<OracleDbContext>());
        }
    }
}
