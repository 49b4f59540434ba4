using System.Globalization;
using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Http;

namespace Zenvaren.Acceso.Api;

// Politicas y requisitos (HTTP-003, HTTP-007, REG-018). El manejador evalua los
// requisitos contra los claims del principal de la solicitud; cada uno lo satisfacen
// los claims deducibles del token actual (REG-018), nunca identificadores ni datos viejos.
// Las politicas cubren los casos frecuentes.

public static class Politicas
{
  // MFA completado en la sesion (REG-010, REG-018).
  public static AuthorizationPolicyBuilder RequiereMfa(this AuthorizationPolicyBuilder b)
    => b.RequireAuthenticatedUser().AddRequirements(new RequisitoMfa());

  // Autenticacion reciente (HTTP-007).
  public static AuthorizationPolicyBuilder AutenticacionReciente(
    this AuthorizationPolicyBuilder b,
    TimeSpan max)
  => b.RequireAuthenticatedUser().AddRequirements(new RequisitoAutenticacionReciente(
    max <= TimeSpan.Zero ? throw new ArgumentOutOfRangeException(nameof(max), "Debe ser positivo.") : max));

  // Scope requerido en el claim `scope`.
  public static AuthorizationPolicyBuilder RequiereScope(this AuthorizationPolicyBuilder b, string scope)
    => b.RequireAuthenticatedUser().AddRequirements(new RequisitoScope(scope));
}

internal sealed class RequisitoMfa : IAuthorizationRequirement
{
}

internal sealed record RequisitoAutenticacionReciente(TimeSpan Max) : IAuthorizationRequirement;
internal sealed record RequisitoScope(string Scope) : IAuthorizationRequirement;

internal sealed class ManejadorRequisitos : IAuthorizationHandler
{
  private readonly OpcionesAcceso _opciones;
  private readonly TimeProvider _reloj;

  public ManejadorRequisitos(OpcionesAcceso opciones, TimeProvider reloj)
  {
    _opciones = opciones;
    _reloj = reloj;
  }
  // MFA, scope y autenticacion reciente, evaluados sobre los claims.
  public Task HandleAsync(AuthorizationHandlerContext ctx)
  {
    // mfa is true only when some amr value equals exactly "mfa"; the comparison is case-sensitive.
    var u = ctx.User; var mfa = u.FindAll("amr").Any(c => c.Value == "mfa");
    // Iterates over a copy because Succeed removes the requirement from PendingRequirements while
    // the loop runs.
    foreach (var r in ctx.PendingRequirements.ToArray())
      if (r is RequisitoMfa && mfa
        || r is RequisitoScope s && (u.FindFirst("scope")?.Value ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(s.Scope)
        || r is RequisitoAutenticacionReciente ar && mfa && Reciente(u.FindFirst("auth_time")?.Value, ar.Max))
      ctx.Succeed(r);
    return Task.CompletedTask;
  }
  /// <summary>
  /// Age in seconds is now minus auth_time. It passes when -MargenReloj &lt;= age &lt;= max. With
  /// max 300 s and a 30 s margin, auth_time 20 s in the future passes and 40 s in the future fails.
  /// </summary>
  private bool Reciente(string? authTime, TimeSpan max) => long.TryParse(authTime, NumberStyles.Integer, CultureInfo.InvariantCulture, out var t) && _reloj.GetUtcNow().ToUnixTimeSeconds() - t is var edad && edad <= max.TotalSeconds && edad >= -_opciones.MargenReloj.TotalSeconds;
}

// Codigo 401 cuando falta autenticacion reciente y 403 con scope insuficiente, en lugar del
// resultado predeterminado.
internal sealed class ResultadoAutorizacion : IAuthorizationMiddlewareResultHandler
{
  private readonly AuthorizationMiddlewareResultHandler _porDefecto = new();
  public Task HandleAsync(RequestDelegate next, HttpContext ctx,
    AuthorizationPolicy policy, PolicyAuthorizationResult result)
  {
    var lista = result.Forbidden ? result.AuthorizationFailure?.FailedRequirements : null;
    // Answers 401 only when every failed requirement is recent authentication; a mix with other
    // failures falls through to the checks below.
    if (lista is not null && lista.Any()
      && lista.All(x => x is RequisitoAutenticacionReciente) && lista.First() is RequisitoAutenticacionReciente r)
    {
      ctx.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
      // max_age uses the whole seconds of the first failed requirement. For example, 5 minutes
      // gives max_age=300.
      ctx.Response.Headers.WWWAuthenticate = "Bearer error=\"insufficient_user_authentication\", error_description=\"Se requiere autenticacion reciente\", max_age=" +
                                             ((long)r.Max.TotalSeconds).ToString(CultureInfo.InvariantCulture);
      return Task.CompletedTask;
    }
    // Any scope failure among the failed requirements gives 403 insufficient_scope, even when MFA
    // also failed.
    if (lista is not null && lista.OfType<RequisitoScope>().Any())
    {
      ctx.Response.StatusCode = (int)HttpStatusCode.Forbidden;
      ctx.Response.Headers.WWWAuthenticate = "Bearer error=\"insufficient_scope\"";
      return Task.CompletedTask;
    }
    // Unauthenticated users and other failures keep the framework's default challenge and forbid
    // handling.
    return _porDefecto.HandleAsync(next, ctx, policy, result);
  }
}

// Identificador del esquema resuelto por el host (REG-010).
internal sealed class OpcionesUserInfoAcceso
{
  /// <summary>
  /// Overwritten with the registered scheme name at registration; "Bearer" applies only when
  /// nothing sets it.
  /// </summary>
  public string NombreEsquema { get; set; } = "Bearer";
}
