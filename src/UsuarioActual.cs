using Microsoft.AspNetCore.Http;

namespace Zenvaren.Acceso.Api;

// Usuario de la solicitud actual, leído de los claims del token validado (nombres literales).
public interface ICurrentUser
{
  bool Autenticado { get; }
  Guid Cuenta { get; }
  Guid EntidadId { get; }
  Guid? Soporte { get; }
  string Sesion { get; }
}

internal sealed class UsuarioActual(IHttpContextAccessor accesor) : ICurrentUser
{
  public bool Autenticado => accesor.HttpContext?.User.Identity?.IsAuthenticated == true;
  public Guid Cuenta => Guid.Parse(Claim("sub")!);
  public Guid EntidadId => Guid.Parse(Claim("entidad_id")!);
  // `soporte` ausente o null: sin soporte.
  public Guid? Soporte => Claim("soporte") is { Length: > 0 } v ? Guid.Parse(v) : null;
  public string Sesion => Claim("sid")!;

  // ClaimsValidos garantiza la forma; sin autenticar no hay usuario que leer.
  private string? Claim(string tipo) => Autenticado
    ? accesor.HttpContext!.User.FindFirst(tipo)?.Value
    : throw new InvalidOperationException("No hay usuario autenticado.");
}
