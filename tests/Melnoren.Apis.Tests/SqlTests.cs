/*
 * Tests the SQL Server and Oracle parts of the library in two ways. First, it starts a host whose
 * configuration names each database section and checks the registered context, repositories and
 * unit of work. Second, it runs repositories and units of work on in-memory SQLite through the
 * SqlDb and OrclDb helpers. Each helper owns one open connection, and its context, its unit of
 * work and every repository it hands out share that connection. A row staged through one
 * repository is therefore committed by the helper's unit of work and seen by the other
 * repositories. Most tests run the same steps on both providers and expect the same results.
 */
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
    /// <summary>
    /// Because Name is a non-nullable string, setting it to null is how the write tests force a
    /// save to fail.
    /// </summary>
    public string Name { get; set; } = "";
    public int Qty { get; set; }
}

/// <summary>
/// This entity has no key property; the keyless test shows that it is queried but never tracked,
/// and the raw INSERT there writes to a table named after the class.
/// </summary>
public class SqlItemRow : SqlServerBaseEntity
{
    public string Name { get; set; } = "";
}

/// <summary>
/// The table and column names contain spaces, so index creation has to quote them.
/// </summary>
[Table("Sales Orders")]
public class SqlOrder : SqlServerBaseEntity
{
    [Key] public int Id { get; set; }
    [Column("Unit Price")] public int Price { get; set; }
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

[Table("Sales Orders")]
public class OrclOrder : OracleBaseEntity
{
    [Key] public int Id { get; set; }
    /// <summary>
    /// The column name holds a double quote, which the index test expects to come back intact.
    /// </summary>
    [Column("unit\"price")] public int Price { get; set; }
}

/// <summary>
/// The SQL Server and Oracle registrations of UseMelnoren, and their repositories and units of
/// work run on SQLite in place of the servers.
/// </summary>
public class SqlTests
{
    [Fact]
    public async Task SqlServer_section_registers_pooled_context_repositories_and_unit_of_work()
    {
        // ConnectionString and PoolSize go in databaseMain, while the user and password come from
        // the separate database section; the builder check below shows all four parts end up in
        // one connection string.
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
            // Parsing the final connection string into its parts keeps the check independent of
            // key order and spelling.
            var connection = new SqlConnectionStringBuilder(first.Database.GetConnectionString());
            Assert.Equal(("127.0.0.1", "x", "farm", "secret"), (connection.DataSource, connection.InitialCatalog, connection.UserID, connection.Password));

            var repository = scope.ServiceProvider.GetRequiredService<ISqlServerRepository<SqlItem>>();
            Assert.IsType<SqlServerRepository<SqlItem>>(repository);
            // The repository resolved by interface and the one resolved by concrete type both
            // return the scope's own context, not a new one.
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
            // The host and service path stay together in DataSource.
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

    [Fact]
    public async Task SqlServer_repository_and_unit_of_work_read_and_write_on_sqlite()
    {
        // Each test gets a fresh in-memory database, so ids can be chosen freely.
        using var db = new SqlDb();
        var repository = db.Repository<SqlItem>();
        await repository.InsertOneAsync(new SqlItem { Id = 1, Name = "a", Qty = 5 }, default);
        await repository.InsertManyAsync([new SqlItem { Id = 2, Name = "b", Qty = 5 }, new SqlItem { Id = 3, Name = "c", Qty = 7 }], default);
        // InsertOneTransactionAsync only stages the row, so the count below is 3, not 4, until the
        // unit of work commits it.
        await repository.InsertOneTransactionAsync(new SqlItem { Id = 4, Name = "d", Qty = 7 }, default);
        Assert.Equal(3, await repository.CountAsync(x => true, default));
        await db.UnitOfWork.CommitTransactionAsync();

        Assert.Equal([1, 2, 3, 4], (await repository.GetAllAsync(default)).Select(x => x.Id).Order());
        Assert.Equal("c", (await repository.GetSingleByExpressionAsync(x => x.Id == 3, default)).Name);
        Assert.Equal([3, 4], (await repository.GetListByExpressionAsync(x => x.Qty == 7, default)).Select(x => x.Id).Order());
        Assert.Equal([5, 7], (await repository.DistinctAsync(x => x.Qty, x => x.Id > 0, default)).Order());

        // Clearing the tracker lets UpdateOneAsync attach a new object with Id 1 without clashing
        // with the instance read above.
        db.Context.ChangeTracker.Clear();
        await repository.UpdateOneAsync(new SqlItem { Id = 1, Name = "a2", Qty = 5 }, default);
        // The action is applied to the match, and the updated entity is returned; the next line
        // shows that a miss returns null.
        Assert.Equal(9, (await repository.FindOneAndUpdateAsync(x => x.Id == 2, x => x.Qty = 9, default)).Qty);
        Assert.Null(await repository.FindOneAndUpdateAsync(x => x.Id == 99, x => x.Qty = 9, default));
        await repository.DeleteOneAsync(await repository.GetSingleByExpressionAsync(x => x.Id == 3, default), default);
        // Id 3 is already gone, so this removes only Id 4 and leaves ids 1 and 2.
        await repository.DeleteManyAsync(x => x.Qty == 7, default);

        // A row that breaks NOT NULL fails the save; the transaction is rolled back and ended, with
        // the valid row added beside it.
        await repository.InsertOneTransactionAsync(new SqlItem { Id = 5, Name = "e" }, default);
        // The null Name is rejected only when the commit saves.
        await repository.InsertOneTransactionAsync(new SqlItem { Id = 6, Name = null! }, default);
        var error = await Assert.ThrowsAsync<CaughtableException>(() => db.UnitOfWork.CommitTransactionAsync());
        Assert.StartsWith("Lỗi Commit DB: ", error.Message);
        // The failed commit leaves no open transaction on the context.
        Assert.Null(db.Context.Database.CurrentTransaction);

        db.Context.ChangeTracker.Clear();
        // Neither Id 5 nor Id 6 was stored, because the valid row was rolled back together with
        // the failing one.
        Assert.Equal([(1, "a2", 5), (2, "b", 9)], (await repository.GetAllAsync(default)).Select(x => (x.Id, x.Name, x.Qty)).Order());

        // A transaction the caller begins is the one committed; a later failing save outside any
        // transaction reports its own error.
        await db.UnitOfWork.BeginTransactionAsync();
        await repository.InsertOneTransactionAsync(new SqlItem { Id = 7, Name = "g" }, default);
        await db.UnitOfWork.CommitTransactionAsync();
        await repository.InsertOneTransactionAsync(new SqlItem { Id = 8, Name = null! }, default);
        Assert.StartsWith("Lỗi Commit DB: ", (await Assert.ThrowsAsync<CaughtableException>(() => db.UnitOfWork.CommitAsync())).Message);
        db.Context.ChangeTracker.Clear();
        // Id 7 was committed and Id 8 failed, which leaves ids 1, 2 and 7.
        Assert.Equal([1, 2, 7], (await repository.GetAllAsync(default)).Select(x => x.Id).Order());
    }

    [Fact]
    public async Task Oracle_repository_and_unit_of_work_read_and_write_on_sqlite()
    {
        // These are the same steps and expected values as in the SQL Server test, run through the
        // Oracle context, repository and unit of work.
        using var db = new OrclDb();
        var repository = db.Repository<OrclItem>();
        await repository.InsertOneAsync(new OrclItem { Id = 1, Name = "a", Qty = 5 }, default);
        await repository.InsertManyAsync([new OrclItem { Id = 2, Name = "b", Qty = 5 }, new OrclItem { Id = 3, Name = "c", Qty = 7 }], default);
        await repository.InsertOneTransactionAsync(new OrclItem { Id = 4, Name = "d", Qty = 7 }, default);
        Assert.Equal(3, await repository.CountAsync(x => true, default));
        await db.UnitOfWork.CommitTransactionAsync();

        Assert.Equal([1, 2, 3, 4], (await repository.GetAllAsync(default)).Select(x => x.Id).Order());
        Assert.Equal("c", (await repository.GetSingleByExpressionAsync(x => x.Id == 3, default)).Name);
        Assert.Equal([3, 4], (await repository.GetListByExpressionAsync(x => x.Qty == 7, default)).Select(x => x.Id).Order());
        Assert.Equal([5, 7], (await repository.DistinctAsync(x => x.Qty, x => x.Id > 0, default)).Order());

        db.Context.ChangeTracker.Clear();
        await repository.UpdateOneAsync(new OrclItem { Id = 1, Name = "a2", Qty = 5 }, default);
        Assert.Equal(9, (await repository.FindOneAndUpdateAsync(x => x.Id == 2, x => x.Qty = 9, default)).Qty);
        Assert.Null(await repository.FindOneAndUpdateAsync(x => x.Id == 99, x => x.Qty = 9, default));
        await repository.DeleteOneAsync(await repository.GetSingleByExpressionAsync(x => x.Id == 3, default), default);
        await repository.DeleteManyAsync(x => x.Qty == 7, default);

        await repository.InsertOneTransactionAsync(new OrclItem { Id = 5, Name = "e" }, default);
        // As on SQL Server, the null Name makes the commit fail and takes Id 5 down with it.
        await repository.InsertOneTransactionAsync(new OrclItem { Id = 6, Name = null! }, default);
        var error = await Assert.ThrowsAsync<CaughtableException>(() => db.UnitOfWork.CommitTransactionAsync());
        Assert.StartsWith("Lỗi Commit DB: ", error.Message);
        Assert.Null(db.Context.Database.CurrentTransaction);

        db.Context.ChangeTracker.Clear();
        Assert.Equal([(1, "a2", 5), (2, "b", 9)], (await repository.GetAllAsync(default)).Select(x => (x.Id, x.Name, x.Qty)).Order());

        // A transaction the caller begins is the one committed; a later failing save outside any
        // transaction reports its own error.
        await db.UnitOfWork.BeginTransactionAsync();
        await repository.InsertOneTransactionAsync(new OrclItem { Id = 7, Name = "g" }, default);
        await db.UnitOfWork.CommitTransactionAsync();
        await repository.InsertOneTransactionAsync(new OrclItem { Id = 8, Name = null! }, default);
        Assert.StartsWith("Lỗi Commit DB: ", (await Assert.ThrowsAsync<CaughtableException>(() => db.UnitOfWork.CommitAsync())).Message);
        db.Context.ChangeTracker.Clear();
        Assert.Equal([1, 2, 7], (await repository.GetAllAsync(default)).Select(x => x.Id).Order());
    }

    [Fact]
    public async Task Paging_skips_the_earlier_pages_and_reads_page_zero_as_the_first()
    {
        using var sql = new SqlDb();
        using var orcl = new OrclDb();
        var sqlRepository = sql.Repository<SqlItem>();
        var orclRepository = orcl.Repository<OrclItem>();
        // Qty is i % 2, so odd ids have Qty 1 and even ids have Qty 0; rows are inserted in id
        // order.
        await sqlRepository.InsertManyAsync(Enumerable.Range(1, 70).Select(i => new SqlItem { Id = i, Qty = i % 2 }), default);
        await orclRepository.InsertManyAsync(Enumerable.Range(1, 70).Select(i => new OrclItem { Id = i, Qty = i % 2 }), default);

        // Page 3 of size 20 skips (3 − 1) × 20 = 40 rows and returns ids 41 to 60.
        Assert.Equal(Enumerable.Range(41, 20), (await sqlRepository.GetPagingByExpression(3, 20, x => true, default)).Select(x => x.Id));
        Assert.Equal(Enumerable.Range(41, 20), (await orclRepository.GetPagingByExpression(3, 20, x => true, default)).Select(x => x.Id));
        // Page 0 is read like page 1 and gives ids 1 to 20, not a negative skip.
        Assert.Equal(Enumerable.Range(1, 20), (await sqlRepository.GetPagingByExpression(0, 20, x => true, default)).Select(x => x.Id));
        Assert.Equal(Enumerable.Range(1, 20), (await orclRepository.GetPagingByExpression(0, 20, x => true, default)).Select(x => x.Id));
        // The filter runs before the paging: the odd ids have their 3rd page of 10 at 41, 43 .. 59.
        var oddPage = Enumerable.Range(20, 10).Select(i => 2 * i + 1);
        Assert.Equal(oddPage, (await sqlRepository.GetPagingByExpression(3, 10, x => x.Qty == 1, default)).Select(x => x.Id));
        Assert.Equal(oddPage, (await orclRepository.GetPagingByExpression(3, 10, x => x.Qty == 1, default)).Select(x => x.Id));
    }

    [Fact]
    public async Task Upsert_returns_an_existing_match_unchanged_and_inserts_only_on_a_miss()
    {
        using var sql = new SqlDb();
        using var orcl = new OrclDb();
        var sqlRepository = sql.Repository<SqlItem>();
        var orclRepository = orcl.Repository<OrclItem>();
        await sqlRepository.InsertOneAsync(new SqlItem { Id = 1, Name = "kept", Qty = 5 }, default);
        await orclRepository.InsertOneAsync(new OrclItem { Id = 1, Name = "kept", Qty = 5 }, default);

        // A match exists, so the factory's entity with Id 2 and Qty 9 is not used, and the stored
        // row comes back with Qty 5.
        var sqlFound = await sqlRepository.FindOneUpsertAsync(x => x.Name == "kept", () => new SqlItem { Id = 2, Name = "kept", Qty = 9 }, default);
        var orclFound = await orclRepository.FindOneUpsertAsync(x => x.Name == "kept", () => new OrclItem { Id = 2, Name = "kept", Qty = 9 }, default);
        Assert.Equal((1, 5), (sqlFound.Id, sqlFound.Qty));
        Assert.Equal((1, 5), (orclFound.Id, orclFound.Qty));

        // No row named new exists, so the factory's entity is inserted.
        await sqlRepository.FindOneUpsertAsync(x => x.Name == "new", () => new SqlItem { Id = 2, Name = "new", Qty = 9 }, default);
        await orclRepository.FindOneUpsertAsync(x => x.Name == "new", () => new OrclItem { Id = 2, Name = "new", Qty = 9 }, default);
        // Clearing the trackers makes the reads below show what the database holds rather than the
        // tracked instances.
        sql.Context.ChangeTracker.Clear();
        orcl.Context.ChangeTracker.Clear();
        Assert.Equal([(1, "kept", 5), (2, "new", 9)], (await sqlRepository.GetAllAsync(default)).Select(x => (x.Id, x.Name, x.Qty)).Order());
        Assert.Equal([(1, "kept", 5), (2, "new", 9)], (await orclRepository.GetAllAsync(default)).Select(x => (x.Id, x.Name, x.Qty)).Order());
    }

    [Fact]
    public async Task Keyless_entities_are_queried_but_never_tracked()
    {
        using var sql = new SqlDb();
        using var orcl = new OrclDb();
        // Rows go in by raw SQL because the repository cannot insert keyless entities, as the last
        // two checks show.
        await sql.Context.Database.ExecuteSqlRawAsync("INSERT INTO SqlItemRow (Name) VALUES ('x'), ('y')");
        await orcl.Context.Database.ExecuteSqlRawAsync("INSERT INTO OrclItemRow (Name) VALUES ('x'), ('y')");

        Assert.Equal(["x", "y"], (await sql.Repository<SqlItemRow>().GetAllAsync(default)).Select(x => x.Name).Order());
        Assert.Equal(["x", "y"], (await orcl.Repository<OrclItemRow>().GetAllAsync(default)).Select(x => x.Name).Order());
        // Reading the rows added nothing to either change tracker.
        Assert.Empty(sql.Context.ChangeTracker.Entries());
        Assert.Empty(orcl.Context.ChangeTracker.Entries());
        await Assert.ThrowsAsync<InvalidOperationException>(() => sql.Repository<SqlItemRow>().InsertOneAsync(new SqlItemRow { Name = "z" }, default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => orcl.Repository<OrclItemRow>().InsertOneAsync(new OrclItemRow { Name = "z" }, default));
    }

    [Fact]
    public async Task Indexes_reach_tables_and_columns_whose_names_need_quoting()
    {
        using var sql = new SqlDb();
        using var orcl = new OrclDb();
        // Each dictionary entry names an index and its ordered list of columns.
        await sql.Repository<SqlItem>().CreateIndexesAsync(new() { ["IX_Name"] = ["Name"], ["IX_Name_Qty"] = ["Name", "Qty"] });
        // The column is given by its database name, Unit Price, not by the property name Price.
        await sql.Repository<SqlOrder>().CreateIndexAsync("IX_Price", "Unit Price");
        await orcl.Repository<OrclItem>().CreateIndexesAsync(new() { ["IX_Name"] = ["Name"], ["IX_Name_Qty"] = ["Name", "Qty"] });
        await orcl.Repository<OrclOrder>().CreateIndexAsync("IX_Price", "unit\"price");

        // The expected lines are in index-name order, and the table and column names containing a
        // space or a double quote come back exactly as declared.
        Assert.Equal(["IX_Name ON SqlItems (Name)", "IX_Name_Qty ON SqlItems (Name,Qty)", "IX_Price ON Sales Orders (Unit Price)"], Indexes(sql.Context));
        Assert.Equal(["IX_Name ON OrclItems (Name)", "IX_Name_Qty ON OrclItems (Name,Qty)", "IX_Price ON Sales Orders (unit\"price)"], Indexes(orcl.Context));
    }

    // The indexes SQLite holds, each with its table and columns.
    private static List<string> Indexes(DbContext context) => context.Database.SqlQueryRaw<string>(
        "SELECT m.name || ' ON ' || m.tbl_name || ' (' || (SELECT group_concat(i.name) FROM pragma_index_info(m.name) i) || ')' AS Value " +
        "FROM sqlite_master m WHERE m.type = 'index' AND m.sql IS NOT NULL ORDER BY m.name").ToList();
}

/// <summary>
/// A SqlServerDbContext on an in-memory SQLite database that lives as long as its open connection.
/// </summary>
sealed class SqlDb : IDisposable
{
    private readonly SqliteConnection _connection = new("Data Source=:memory:");

    public SqlDb()
    {
        // The connection is opened before the context is built and is handed to it as an object,
        // so EnsureCreated and every later query run on this same in-memory database.
        _connection.Open();
        Context = new SqlServerDbContext(new DbContextOptionsBuilder<SqlServerDbContext>().UseSqlite(_connection).Options);
        // EnsureCreated builds a table for every mapped entity, including the keyless table that
        // the raw INSERT writes to.
        Context.Database.EnsureCreated();
        UnitOfWork = new SqlUnitOfWork(Context);
    }

    public SqlServerDbContext Context { get; }
    public SqlUnitOfWork UnitOfWork { get; }
    /// <summary>
    /// Each call makes a new repository, but all of them share Context and UnitOfWork, so rows
    /// staged by any repository are committed by UnitOfWork.
    /// </summary>
    public SqlServerRepository<T> Repository<T>() where T : SqlServerBaseEntity => new(Context, UnitOfWork);

    public void Dispose()
    {
        // The unit of work is disposed before the connection that holds the database.
        UnitOfWork.Dispose();
        _connection.Dispose();
    }
}

/// <summary>
/// The Oracle twin of SqlDb.
/// </summary>
sealed class OrclDb : IDisposable
{
    private readonly SqliteConnection _connection = new("Data Source=:memory:");

    public OrclDb()
    {
        _connection.Open();
        // The Oracle context also runs on SQLite, so the same SQL checks apply to both providers.
        Context = new OracleDbContext(new DbContextOptionsBuilder<OracleDbContext>().UseSqlite(_connection).Options);
        Context.Database.EnsureCreated();
        UnitOfWork = new OracleUnitOfWork(Context);
    }

    public OracleDbContext Context { get; }
    public OracleUnitOfWork UnitOfWork { get; }
    public OracleRepository<T> Repository<T>() where T : OracleBaseEntity => new(Context, UnitOfWork);

    public void Dispose()
    {
        UnitOfWork.Dispose();
        _connection.Dispose();
    }
}
