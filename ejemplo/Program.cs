// Host mínimo de ejemplo: acepta los tokens del emisor configurado en `Issuer`.
using Zenvaren.Acceso.Api;

var b = WebApplication.CreateBuilder(args);
b.Services.AddZenvarenAcceso(o =>
{
  o.Issuer = b.Configuration["Issuer"] ?? "";
  o.Audiencia = "ejemplo";
  // Tokens whose client_id is not in this list are rejected; an empty list only logs a warning.
  o.ClientesPermitidos = ["ejemplo-web"];
});
b.Services.AddAuthorization();

var app = b.Build();
// Authentication must run before authorization so the policies see the validated user.
app.UseAuthentication();
app.UseAuthorization();

app.MapGet("/yo", (ICurrentUser u) => new { u.Cuenta, u.EntidadId, u.Soporte, u.Sesion }).RequireAuthorization();
// ObtenerAsync yields null without a Bearer token or userinfo endpoint, on a failed response or on
// a sub mismatch, and that null becomes a 404.
app.MapGet("/perfil", async (IUserInfoAcceso i, CancellationToken ct)
  => await i.ObtenerAsync(ct) is { } p ? Results.Ok(p) : Results.NotFound()).RequireAuthorization();
app.MapGet("/mfa", () => "MFA completado.").RequireAuthorization(p => p.RequiereMfa());
app.MapGet("/reciente", () => "Autenticación reciente.")
  .RequireAuthorization(p => p.AutenticacionReciente(TimeSpan.FromMinutes(5)));
app.MapGet("/pedidos", () => "Pedidos.").RequireAuthorization(p => p.RequiereScope("pedidos:leer"));

app.Run();
