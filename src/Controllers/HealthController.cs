/*
 * Serves a GET health/ping endpoint returning "pong", hidden from the API explorer and marked
 * NoLog.
 */
using Melnoren.Apis.Logs.Attributes;
using Microsoft.AspNetCore.Mvc;

namespace Melnoren.Apis.Controllers;

[ApiController]
[Route("health")]
[ApiExplorerSettings(IgnoreApi = true)]
[NoLog]
public class HealthController: MelnorenController
{
    [HttpGet("ping")]
    public IActionResult Ping()
    {
        return Ok("pong");
    }
}
