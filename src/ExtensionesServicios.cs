using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Zenvaren.Acceso.Api;

public static partial class ExtensionesServicios
{
  /// <summary>
  /// Earliest and latest Unix seconds that DateTimeOffset can represent (0001-01-01 and 9999-12-31
  /// UTC); auth_time outside this range is rejected.
  /// </summary>
  private const long MinUnix = -62135596800L;
  private const long MaxUnix = 253402300799L;

  // Registro del esquema JWT Bearer y de la autorización. Nombre del esquema configurable:
  // el host puede tener varios emisores, cada uno con su propio nombre de esquema.
  // OpcionesUserInfoAcceso guarda el mismo nombre.
  public static IServiceCollection AddZenvarenAcceso(
    this IServiceCollection s,
    Action<OpcionesAcceso> configurar,
    Action<JwtBearerOptions>? ajustar = null)
    => s.AddZenvarenAcceso("Bearer", configurar, predeterminado: true, ajustar: ajustar);

  public static IServiceCollection AddZenvarenAcceso(
    this IServiceCollection s,
    string nombreEsquema,
    Action<OpcionesAcceso> configurar,
    bool predeterminado = false,
    Func<TokenValidatedContext, Task>? alValidar = null,
    Action<JwtBearerOptions>? ajustar = null)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(nombreEsquema);

    // Issuer/audiencia/clientes vienen del host.
    var acceso = new OpcionesAcceso { Issuer = "", Audiencia = "" };
    configurar(acceso);
    if (string.IsNullOrWhiteSpace(acceso.Issuer) || string.IsNullOrWhiteSpace(acceso.Audiencia))
      throw new ArgumentException("Issuer y Audiencia son obligatorios.", nameof(configurar));

    s.AddHttpContextAccessor();
    s.AddScoped<ICurrentUser, UsuarioActual>();
    s.AddScoped<IUserInfoAcceso, UserInfoAcceso>();
    s.AddHttpClient("zenvaren-acceso-userinfo", cliente =>
    {
      cliente.Timeout = TimeSpan.FromSeconds(5);
      cliente.MaxResponseContentBufferSize = 64 * 1024;
    });
    s.AddSingleton(acceso);
    s.TryAddSingleton(TimeProvider.System);

    // Autorizacion y esquema. ManejadorRequisitos no conoce el esquema.
    s.AddSingleton<IAuthorizationHandler, ManejadorRequisitos>();
    s.AddSingleton<IAuthorizationMiddlewareResultHandler, ResultadoAutorizacion>();
    var esquemaBuilder = predeterminado
      ? s.AddAuthentication(nombreEsquema)
      : s.AddAuthentication();
    // Empty configure delegate; the real settings come from the named options registration below,
    // which can resolve the environment and logging.
    esquemaBuilder.AddJwtBearer(nombreEsquema, _ => { });

    s.AddOptions<JwtBearerOptions>(nombreEsquema)
      .Configure<IHostEnvironment, ILoggerFactory>((o, env, logs) =>
    {
      var log = logs.CreateLogger("Zenvaren.Acceso.Api");
      // An empty allow-list disables the client_id check in ClaimsValidos entirely, so this is
      // only logged as a warning and does not fail.
      if (acceso.ClientesPermitidos.Count == 0) SinClientesPermitidos(log, acceso.Audiencia);

      o.Authority = acceso.Issuer;
      o.MapInboundClaims = false; // claims con nombres literales (sin mapeo)
      o.IncludeErrorDetails = false; // HTTP-017: el front no recibe el motivo
      o.RequireHttpsMetadata = !env.IsDevelopment();
      o.RefreshOnIssuerKeyNotFound = true;
      o.RefreshInterval = TimeSpan.FromSeconds(30); // limita el refresco pesado por fallo de kid
      o.TokenValidationParameters = new TokenValidationParameters
      {
        ValidateIssuer = true, ValidIssuer = acceso.Issuer,
        ValidateAudience = true, ValidAudience = acceso.Audiencia,
        ValidateLifetime = true, RequireExpirationTime = true, RequireSignedTokens = true,
        ValidateIssuerSigningKey = true,
        ClockSkew = acceso.MargenReloj,
        ValidTypes = ["at+jwt"],
        TypeValidator = TipoAtJwt,                        // tipo estricto: sólo "at+jwt"
        ValidAlgorithms = [SecurityAlgorithms.RsaSha256, SecurityAlgorithms.EcdsaSha256],
        NameClaimType = "sub" // el ClaimsPrincipal expone la cuenta
      };
      o.Events = new JwtBearerEvents
      {
        // Claims obligatorios y con forma antes de aceptar el principal (HTTP-005).
        OnTokenValidated = c =>
        {
          // A null SecurityToken or one that is not a JsonWebToken fails here, so every principal
          // that is accepted has passed the payload shape checks.
          if (!ClaimsValidos(c.SecurityToken as JsonWebToken, acceso.MargenReloj, acceso.ClientesPermitidos))
          {
            c.Fail("claims");
            return Task.CompletedTask;
          }
          // The host callback runs only after the claim checks pass, so it never sees a malformed
          // principal.
          return alValidar?.Invoke(c) ?? Task.CompletedTask;
        },
        OnChallenge = c =>
        {
          // HandleResponse suppresses the handler's default challenge, so only the status and
          // header written below go out.
          c.HandleResponse();
          c.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
          // RFC 6750: "Bearer" sin detalle en falta de credenciales; invalid_token si hay intento fallido.
          c.Response.Headers.WWWAuthenticate = c.AuthenticateFailure is null
            ? "Bearer" : "Bearer error=\"invalid_token\"";
          return Task.CompletedTask;
        }
      };
      // Runs after every setting above, so the host can override any of them, including
      // Configuration for an in-memory issuer.
      ajustar?.Invoke(o); // p. ej. servidor de pruebas en memoria

      // Salvaguarda: el emisor de pruebas sólo debe usarse en Development/Test.
      if (o.Configuration is not null && env.IsProduction())
        ConfiguracionEnMemoriaEnProduccion(log);
    });
    // Referencia el esquema resuelto.
    s.Configure<OpcionesUserInfoAcceso>(o => o.NombreEsquema = nombreEsquema);
    return s;
  }

  // ── diagnóstico de orígenes de error (mensajes fijos, sin entrada de usuario) ──────
  [LoggerMessage(Level = LogLevel.Warning,
    Message = "Zenvaren.Acceso.Api: ClientesPermitidos vacío; se aceptan tokens de cualquier cliente con audiencia {Audiencia}, también los de otras instalaciones.")]
  private static partial void SinClientesPermitidos(ILogger log, string audiencia);

  [LoggerMessage(Level = LogLevel.Critical,
    Message = "Zenvaren.Acceso.Api: configuración OIDC fijada en memoria (¿EmisorPruebas?) en Production; no se usan las claves del IdP.")]
  private static partial void ConfiguracionEnMemoriaEnProduccion(ILogger log);

  // Tipo de token estricto: sólo "at+jwt"; un "JWT" genérico (p. ej. un ID token)
  // se rechaza.
  private static string TipoAtJwt(string? typ, SecurityToken token, TokenValidationParameters p)
  {
    // A missing typ is null here and fails the check, so tokens without a type header are
    // rejected.
    if (!string.Equals(typ, "at+jwt", StringComparison.OrdinalIgnoreCase))
      throw new SecurityTokenInvalidTypeException("typ");
    return typ;
  }

  // Forma del profile de acceso: claims obligatorios y con forma correcta.
  // Un token que falle aquí sale como no autenticado, sin mayores detalles.
  private static bool ClaimsValidos(
    JsonWebToken? t, TimeSpan margen, IReadOnlyCollection<string> clientes)
  {
    if (t is null) return false;
    try
    {
      // Parses the raw payload rather than the mapped claims, so the JSON types (string, number,
      // array) can be checked exactly.
      using var doc = JsonDocument.Parse(Base64UrlEncoder.DecodeBytes(t.EncodedPayload));
      var r = doc.RootElement;
      if (r.ValueKind != JsonValueKind.Object) return false;
      if (clientes.Count > 0 && !(r.TryGetProperty("client_id", out var cid)
        && cid.ValueKind == JsonValueKind.String && clientes.Contains(cid.GetString())))
        return false;
      // iat obligatorio y no posterior a ahora más el margen de reloj.
      if (!(r.TryGetProperty("iat", out var iat) && iat.ValueKind == JsonValueKind.Number
        && iat.TryGetDouble(out var iatSec) && iatSec <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                                                   + margen.TotalSeconds)) return false;
      if (!r.TryGetProperty("sid", out var sid)
        || sid.ValueKind != JsonValueKind.String
        || string.IsNullOrEmpty(sid.GetString())) return false;
      foreach (var n in new[] { "sub", "entidad_id" })
        if (!EsGuid(r, n)) return false;
      // `soporte` opcional; si viene y no es null, debe ser un GUID.
      if (r.TryGetProperty("soporte", out var sup) && sup.ValueKind != JsonValueKind.Null && !EsGuid(r, "soporte")) return false;
      // scope may be absent, but if present it must be a single space-separated string. The scope
      // policy splits that value.
      if (r.TryGetProperty("scope", out var sc) && sc.ValueKind != JsonValueKind.String) return false;
      if (r.TryGetProperty("amr", out var amr)
        && (amr.ValueKind != JsonValueKind.Array
            || amr.EnumerateArray().Any(a => a.ValueKind != JsonValueKind.String))) return false;
      // auth_time numérico y dentro del rango de fechas representable.
      if (r.TryGetProperty("auth_time", out var at)
        && (at.ValueKind != JsonValueKind.Number || !at.TryGetInt64(out var t0)
            || t0 < MinUnix || t0 > MaxUnix))
        return false;
      return true;
    }
    catch (Exception ex) when (ex is JsonException or FormatException or ArgumentException) { return false; }
  }

  private static bool EsGuid(JsonElement r, string n)
    => r.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
       && Guid.TryParse(v.GetString(), out _);
}
