/*
 * Base for the API controllers, giving them claim lookup on the current user, case-insensitive
 * request header lookup and a username taken from claims.
 */
using System.Linq;
using System.Security.Claims;
using Melnoren.Apis.Entities;
using Melnoren.Apis.Requests;
using Melnoren.Apis.Services.Abstractions;
using Microsoft.AspNetCore.Mvc;

namespace Melnoren.Apis.Controllers;

public abstract class MelnorenController : ControllerBase
{
    /// <summary>
    /// The ! only silences nullable warnings; the property still returns null when the user has no
    /// preferred_username claim.
    /// </summary>
    protected virtual string AUTH_USERNAME => GetPrinciple("preferred_username")!;
    
    protected string? GetPrinciple(string name)
    {
        return User.FindFirstValue(name);
    }
    protected string? GetHeader(string name)
    {
        return Request.Headers.FirstOrDefault(x => x.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value.ToString();
    }
}
