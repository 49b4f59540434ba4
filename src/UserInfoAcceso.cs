using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace Zenvaren.Acceso.Api;

// Perfil del usuario actual, pedido al endpoint userinfo del emisor con el token de la solicitud.
public interface IUserInfoAcceso
{
  Task<PerfilAcceso?> ObtenerAsync(CancellationToken ct = default);
}

internal sealed class UserInfoAcceso(
  IHttpContextAccessor accesor,
  IHttpClientFactory clientes,
  IOptions<OpcionesUserInfoAcceso> opciones,
  IOptionsMonitor<JwtBearerOptions> esquemas) : IUserInfoAcceso
{
  public async Task<PerfilAcceso?> ObtenerAsync(CancellationToken ct = default)
  {
    // Sin usuario autenticado o sin token Bearer no hay a quién preguntar.
    var ctx = accesor.HttpContext;
    var cabecera = ctx?.Request.Headers.Authorization.ToString() ?? "";
    if (ctx?.User.Identity?.IsAuthenticated != true
      || !cabecera.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
    var token = cabecera["Bearer ".Length..].Trim();

    // Endpoint del emisor del esquema registrado: metadatos descubiertos o Configuration en memoria.
    // Authority es obligatorio, así que JwtBearer siempre fija ConfigurationManager.
    var cm = esquemas.Get(opciones.Value.NombreEsquema).ConfigurationManager!;
    var endpoint = (await cm.GetConfigurationAsync(ct)).UserInfoEndpoint;
    if (string.IsNullOrEmpty(endpoint)) return null;

    using var pedido = new HttpRequestMessage(HttpMethod.Get, endpoint);
    pedido.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
    using var respuesta = await clientes.CreateClient("zenvaren-acceso-userinfo").SendAsync(pedido, ct);
    if (!respuesta.IsSuccessStatusCode) return null;
    using var doc = await JsonDocument.ParseAsync(await respuesta.Content.ReadAsStreamAsync(ct), cancellationToken: ct);
    var r = doc.RootElement;
    // OIDC Core 5.3.2: un `sub` distinto del del token invalida la respuesta.
    if (r.ValueKind != JsonValueKind.Object || Texto(r, "sub") != ctx.User.FindFirst("sub")?.Value) return null;
    return new PerfilAcceso(Texto(r, "name"), Texto(r, "email"));
  }

  private static string? Texto(JsonElement r, string n)
    => r.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
