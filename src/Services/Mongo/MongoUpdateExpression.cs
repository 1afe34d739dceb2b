/*
 * Builds a MongoDB update definition for entities of type T by chaining update operators onto one
 * stored definition that starts with audit fields. Each builder method replaces the stored
 * definition with an extended one and returns the same instance, so calls chain.
 * GetUpdateDefinition hands back whatever has been accumulated so far.
 */
using Melnoren.Apis.Entities;
using Melnoren.Apis.Services.Abstractions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Security.Claims;

namespace Melnoren.Apis.Services.Mongo
{
  internal class MongoUpdateExpression<T> : IUpdateExpression<T> where T : BaseEntity
  {
    private UpdateDefinition<T> _definition;
    private readonly IHttpContextAccessor _accessor;
    public MongoUpdateExpression(IServiceProvider provider)
    {
      // Must be assigned before the definition below, because GetUser reads it.
      _accessor = provider.GetRequiredService<IHttpContextAccessor>();
      // Creation fields use SetOnInsert, so they apply only when an upsert inserts; modification
      // fields apply on every update. DateTime.Now is local time, read here at construction.
      _definition = Builders<T>
        .Update
        .SetOnInsert(x => x.CreatedDate, DateTime.Now)
        .SetOnInsert(x => x.CreatedBy, GetUser())
        .Set(x => x.LastModified, DateTime.Now)
        .Set(x => x.LastModifiedBy, GetUser());
    }

    public UpdateDefinition<T> GetUpdateDefinition() => _definition;

    public MongoUpdateExpression<T> AutoID()
    {
      // The new ObjectId string is applied only on insert, so existing documents keep their Id.
      _definition = _definition.SetOnInsert(x => x.Id, ObjectId.GenerateNewId().ToString());
      return this;
    }

    public IUpdateExpression<T> Set<TField>(Expression<Func<T, TField>> field, TField value)
    {
      _definition = _definition.Set(field, value);
      return this;
    }

    public IUpdateExpression<T> SetOnInsert<TField>(Expression<Func<T, TField>> field, TField value)
    {
      _definition = _definition.SetOnInsert(field, value);
      return this;
    }

    public IUpdateExpression<T> Inc<TField>(Expression<Func<T, TField>> field, TField value)
    {
      _definition = _definition.Inc(field, value);
      return this;
    }

    public IUpdateExpression<T> AddToSet<TField>(Expression<Func<T, IEnumerable<TField>>> field, TField value)
    {
      _definition = _definition.AddToSet(field, value);
      return this;
    }

    public IUpdateExpression<T> RemoveFromSet<TField>(Expression<Func<T, IEnumerable<TField>>> field, TField value)
    {
      // Pull removes every array element equal to value.
      _definition = _definition.Pull(field, value);
      return this;
    }

    /// <summary>
    /// Yields an empty string when there is no request, user or "preferred_username" claim.
    /// </summary>
    protected string GetUser() => _accessor?.HttpContext?.User?.FindFirstValue("preferred_username") ?? string.Empty;
  }
}
