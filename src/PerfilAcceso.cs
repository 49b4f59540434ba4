/*
 * Immutable name and email pair; either value may be null.
 */
namespace Zenvaren.Acceso.Api;

public sealed record PerfilAcceso(string? Nombre, string? Email);
