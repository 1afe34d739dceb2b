/*
 * Stamps audit fields on entities before they are saved, using the "preferred_username" claim of
 * the current HTTP request's user. Derived services call PrepareInsertModel for new rows and
 * PrepareReplaceModel for updates. Both methods use local time from DateTime.Now.
 */
using Melnoren.Apis.Entities;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;

namespace Melnoren.Apis.Services
{
    public class BaseService
    {
        private readonly IHttpContextAccessor _accessor;
        protected BaseService(IServiceProvider provider)
        {
            _accessor = provider.GetRequiredService<IHttpContextAccessor>();
        }

        protected virtual void PrepareInsertModel<T>(T entity) where T : BaseEntity
        {
            entity.CreatedBy = GetUser();
            entity.CreatedDate = DateTime.Now;
            entity.LastModified = DateTime.Now;
        }

        protected virtual void PrepareReplaceModel<T>(T entity) where T : BaseEntity
        {
            entity.LastModifiedBy = GetUser();
            entity.LastModified = DateTime.Now;
        }

        protected virtual string? GetUser()
        {
            try
            {
                // With no request, no user or no such claim, the result is "" rather than null.
                return _accessor?.HttpContext?.User?.FindFirstValue("preferred_username") ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
