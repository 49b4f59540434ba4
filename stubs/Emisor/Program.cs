// Sustituto del emisor OIDC (servicio de inicio de sesión), sólo para probar la biblioteca: no es un emisor real.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

var app = WebApplication.CreateBuilder(args).Build();
// Clave RSA nueva en cada arranque; los tokens de un arranque anterior dejan de valer.
var clave = new RsaSecurityKey(RSA.Create(2048)) { KeyId = Guid.NewGuid().ToString("N") };
var firma = new SigningCredentials(clave, SecurityAlgorithms.RsaSha256);
var tokens = new JsonWebTokenHandler();
string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}";

app.MapGet("/.well-known/openid-configuration", (HttpRequest r) => new Dictionary<string, string>
{
  ["issuer"] = Base(r), ["jwks_uri"] = Base(r) + "/jwks", ["userinfo_endpoint"] = Base(r) + "/userinfo"
});

app.MapGet("/jwks", () =>
{
  var p = clave.Rsa.ExportParameters(false);
  return new { keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid = clave.KeyId,
    n = Base64UrlEncoder.Encode(p.Modulus), e = Base64UrlEncoder.Encode(p.Exponent) } } };
});

// Claims del cuerpo tal cual; iss, iat y exp (una hora) sólo donde faltan.
app.MapPost("/token", (HttpRequest r, JsonObject claims) =>
{
  var ahora = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
  claims["iss"] ??= Base(r);
  claims["iat"] ??= ahora;
  claims["exp"] ??= ahora + 3600;
  return tokens.CreateToken(claims.ToJsonString(), firma, new Dictionary<string, object> { ["typ"] = "at+jwt" });
});

app.MapGet("/userinfo", async (HttpRequest r) =>
{
  var cabecera = r.Headers.Authorization.ToString();
  var v = await tokens.ValidateTokenAsync(cabecera.StartsWith("Bearer ") ? cabecera[7..] : "", new TokenValidationParameters
  {
    IssuerSigningKey = clave, ValidateIssuer = false, ValidateAudience = false
  });
  if (!v.IsValid) return Results.Unauthorized();
  var t = (JsonWebToken)v.SecurityToken;
  var perfil = new Dictionary<string, string> { ["sub"] = t.Subject };
  foreach (var n in new[] { "name", "email" })
    if (t.TryGetPayloadValue<string>(n, out var valor)) perfil[n] = valor;
  return Results.Json(perfil);
});

app.Run();
