/*
 * Token validation settings, kept as one shared singleton instance.
 */
namespace Zenvaren.Acceso.Api;

public sealed class OpcionesAcceso
{
  public required string Issuer { get; set; }

  public required string Audiencia { get; set; }

  /// <summary>
  /// Empty means tokens from any client_id are accepted, with a logged warning.
  /// </summary>
  public IReadOnlyCollection<string> ClientesPermitidos { get; set; } = Array.Empty<string>();

  public TimeSpan MargenReloj { get; set; } = TimeSpan.FromSeconds(30);
}
