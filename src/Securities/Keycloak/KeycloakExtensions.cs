using Melnoren.Commons;
using Microsoft.AspNetCore.Authentication.JwtBearer;

namespace Melnoren.Apis.Securities.Keycloak;

internal static class KeycloakExtensions
{
    /// <summary>
    /// Accepts the bearer tokens of one Keycloak realm, read from the "keycloak" section (url,
    /// realm, optional audience). Without the section, or without url and realm, no sign-in is
    /// registered.
    /// </summary>
    public static void AddMelnorenKeycloak(this IServiceCollection services, WebHostBuilderContext context)
    {
        var section = context.Configuration.GetSection("keycloak");
        var url = section.GetValue<string>("url");
        var realm = section.GetValue<string>("realm");
        if (url.IsStringEmpty() || realm.IsStringEmpty()) return;

        var audience = section.GetValue<string>("audience");
        services
            .AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
            .AddJwtBearer(options =>
            {
                options.Authority = $"{url!.TrimEnd('/')}/realms/{realm}";
                options.RequireHttpsMetadata = url.StartsWith("https", StringComparison.OrdinalIgnoreCase);
                options.Audience = audience;
                options.TokenValidationParameters.ValidateAudience = audience.IsStringNotEmpty();
            });
    }
}
