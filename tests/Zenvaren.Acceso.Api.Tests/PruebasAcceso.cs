/*
 * Exercises the access library end to end through a TestServer host. Host registers the default
 * scheme for Emisor with an in-memory OpenID configuration, and Token signs tokens with the same
 * RSA key. Token starts from a claim set that the default scheme accepts, and each test changes
 * only the claims under test, so a failure points at that one rule. Espera checks the status and,
 * optionally, the start of the WWW-Authenticate challenge. UserInfoFalso answers userinfo
 * requests, and Registro collects warnings.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;

namespace Zenvaren.Acceso.Api.Tests;

// Un host como el de un servidor real (TestServer), con el emisor en memoria y tokens firmados aquí.
public class PruebasAcceso
{
  private const string Emisor = "https://emisor.test", Otro = "https://otro.test";
  /// <summary>
  /// Signs every test token and is the only signing key in the in-memory configuration, so Token
  /// and EnMemoria always agree on the key.
  /// </summary>
  private static readonly RsaSecurityKey Clave = new(RSA.Create(2048)) { KeyId = "k1" };
  private static readonly Guid Cuenta = Guid.NewGuid(), Entidad = Guid.NewGuid(), Soporte = Guid.NewGuid();
  /// <summary>
  /// A property, so each read takes the current clock; iat, exp and auth_time in one token can
  /// differ by a second.
  /// </summary>
  private static long Ahora => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

  // Token válido de Emisor; cada cambio reemplaza un claim (null lo quita), "typ" va a la cabecera.
  private static string Token(params (string Claim, object? Valor)[] cambios)
  {
    var c = new Dictionary<string, object?>
    {
      ["iss"] = Emisor, ["aud"] = "api", ["sub"] = Cuenta.ToString(), ["entidad_id"] = Entidad.ToString(),
      ["sid"] = "s1", ["client_id"] = "web", ["iat"] = Ahora, ["exp"] = Ahora + 3600,
      ["amr"] = new[] { "pwd", "mfa" }, ["auth_time"] = Ahora, ["scope"] = "a pedidos:leer", ["typ"] = "at+jwt"
    };
    // Each change overwrites or adds a claim; a null value survives here and is dropped by the
    // filter below, which is how a claim gets removed.
    foreach (var (n, v) in cambios) c[n] = v;
    // typ leaves the payload and goes to the header; the default at+jwt passes, while the theory
    // row with JWT is rejected.
    c.Remove("typ", out var typ);
    return new JsonWebTokenHandler().CreateToken(
      JsonSerializer.Serialize(c.Where(p => p.Value is not null).ToDictionary()),
      new SigningCredentials(Clave, SecurityAlgorithms.RsaSha256), new Dictionary<string, object> { ["typ"] = typ! });
  }

  /// <summary>
  /// Sets Configuration directly instead of using discovery; the userinfo endpoint is iss plus
  /// /userinfo, the exact URL UserInfoFalso answers.
  /// </summary>
  private static Action<JwtBearerOptions> EnMemoria(string iss) => o => o.Configuration =
    new OpenIdConnectConfiguration { Issuer = iss, UserInfoEndpoint = iss + "/userinfo", SigningKeys = { Clave } };

  private static HttpClient Host(Action<WebApplicationBuilder>? mas = null)
  {
    // Production on purpose: the warning test expects the in-memory configuration message to name
    // this environment.
    var b = WebApplication.CreateBuilder(new WebApplicationOptions { EnvironmentName = "Production" });
    b.WebHost.UseTestServer();
    b.Services.AddZenvarenAcceso(o => { o.Issuer = Emisor; o.Audiencia = "api"; o.ClientesPermitidos = ["web"]; }, EnMemoria(Emisor));
    // Runs before Build so extra schemes, loggers and HTTP clients join the same service
    // collection.
    mas?.Invoke(b);
    b.Services.AddAuthorization();
    var app = b.Build();
    app.UseAuthentication();
    app.UseAuthorization();
    app.MapGet("/ok", () => "ok").RequireAuthorization();
    // Authenticates only with the Otro scheme, so tokens from the default scheme's issuer cannot
    // satisfy it.
    app.MapGet("/otro", () => "ok").RequireAuthorization(p => p.AddAuthenticationSchemes("Otro").RequireAuthenticatedUser());
    app.MapGet("/mfa", () => "ok").RequireAuthorization(p => p.RequiereMfa());
    app.MapGet("/reciente", () => "ok").RequireAuthorization(p => p.AutenticacionReciente(TimeSpan.FromMinutes(5)));
    app.MapGet("/pedidos", () => "ok").RequireAuthorization(p => p.RequiereScope("pedidos:leer"));
    app.MapGet("/yo", (ICurrentUser u) => $"{u.Cuenta}|{u.EntidadId}|{u.Soporte}|{u.Sesion}").RequireAuthorization();
    app.MapGet("/perfil", async (IUserInfoAcceso i) => $"{await i.ObtenerAsync()}").RequireAuthorization();
    // The server must be started before GetTestClient can send requests; each call builds a fresh
    // host.
    app.StartAsync().GetAwaiter().GetResult();
    return app.GetTestClient();
  }

  private static async Task<HttpResponseMessage> Get(HttpClient h, string ruta, string? token)
  {
    using var m = new HttpRequestMessage(HttpMethod.Get, ruta);
    // Without a token no Authorization header is sent, which produces the bare Bearer challenge.
    if (token is not null) m.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
    return await h.SendAsync(m);
  }

  private static void Espera(HttpResponseMessage r, HttpStatusCode estado, string? desafio = null)
  {
    Assert.Equal(estado, r.StatusCode);
    // Prefix match, because a challenge can carry more parameters after the error.
    if (desafio is not null) Assert.StartsWith(desafio, r.Headers.WwwAuthenticate.ToString());
  }

  [Fact]
  public async Task TokenValidoPasaYSinTokenPideBearer()
  {
    var h = Host();
    Espera(await Get(h, "/ok", Token()), HttpStatusCode.OK);
    var r = await Get(h, "/ok", null);
    Espera(r, HttpStatusCode.Unauthorized);
    // With no token, the challenge is exactly Bearer, with no error parameter.
    Assert.Equal("Bearer", r.Headers.WwwAuthenticate.ToString());
  }

  /// <summary>
  /// Each row breaks one check in an otherwise valid token and expects 401 with invalid_token: typ
  /// header JWT, foreign issuer, foreign audience, exp of 1 (long past in Unix seconds), an
  /// entidad_id that is not a GUID, a client_id outside ClientesPermitidos, and a rejected
  /// auth_time.
  /// </summary>
  [Theory]
  [InlineData("typ", "JWT")]
  [InlineData("iss", Otro)]
  [InlineData("aud", "otra")]
  [InlineData("exp", 1L)]
  [InlineData("entidad_id", "no-guid")]
  [InlineData("client_id", "ajeno")]
  [InlineData("auth_time", 253402300800L)]
  public async Task TokenQueFallaUnaComprobacionEsInvalido(string claim, object valor)
    => Espera(await Get(Host(), "/ok", Token((claim, valor))), HttpStatusCode.Unauthorized, "Bearer error=\"invalid_token\"");

  [Fact]
  public async Task OtroEmisorConSuEsquemaYAlValidarDelHost()
  {
    var vistos = new List<string?>();
    // alValidar runs after the library's own checks; it records each sid it sees and fails the
    // token whose sid is rechazar.
    var h = Host(b => b.Services.AddZenvarenAcceso("Otro", o => { o.Issuer = Otro; o.Audiencia = "api"; }, alValidar: c =>
    {
      var sid = c.Principal!.FindFirst("sid")?.Value;
      vistos.Add(sid);
      if (sid == "rechazar") c.Fail("host");
      return Task.CompletedTask;
    }, ajustar: EnMemoria(Otro)));
    Espera(await Get(h, "/otro", Token(("iss", Otro))), HttpStatusCode.OK);
    Espera(await Get(h, "/otro", Token(("iss", Otro), ("sid", "rechazar"))), HttpStatusCode.Unauthorized, "Bearer error=\"invalid_token\"");
    // Con claims sin forma, el host no llega a verlo.
    Espera(await Get(h, "/otro", Token(("iss", Otro), ("sid", "mal"), ("entidad_id", "x"))), HttpStatusCode.Unauthorized);
    // El esquema predeterminado sigue con su propio emisor.
    Espera(await Get(h, "/ok", Token(("iss", Otro))), HttpStatusCode.Unauthorized);
    // Only two sids: the malformed token is rejected before alValidar runs, and the /ok request
    // goes to the default scheme, whose registration has no callback.
    Assert.Equal(["s1", "rechazar"], vistos);
  }

  [Fact]
  public async Task AvisaDeClientesPermitidosVaciosYConfiguracionEnMemoriaEnProduccion()
  {
    var registro = new Registro();
    var h = Host(b =>
    {
      b.Logging.AddProvider(registro);
      // Registered without ClientesPermitidos and with in-memory configuration; the test expects
      // both warnings while the request still succeeds.
      b.Services.AddZenvarenAcceso("Otro", o => { o.Issuer = Otro; o.Audiencia = "api"; }, ajustar: EnMemoria(Otro));
    });
    Espera(await Get(h, "/otro", Token(("iss", Otro))), HttpStatusCode.OK);
    Assert.Contains(registro.Mensajes, m => m.Contains("ClientesPermitidos vacío"));
    Assert.Contains(registro.Mensajes, m => m.Contains("en memoria") && m.Contains("Production"));
  }

  [Fact]
  public void RegistroSinIssuerOAudienciaSeRechaza()
  {
    // A whitespace Issuer and an empty Audiencia fail at registration with ArgumentException, for
    // the default scheme and for a named one.
    Assert.Throws<ArgumentException>(() => new ServiceCollection().AddZenvarenAcceso(o => { o.Issuer = " "; o.Audiencia = "api"; }));
    Assert.Throws<ArgumentException>(() => new ServiceCollection().AddZenvarenAcceso("Otro", o => { o.Issuer = Emisor; o.Audiencia = ""; }));
  }

  /// <summary>
  /// amr without mfa still authenticates but fails the policy, so the result is 403 rather than
  /// 401.
  /// </summary>
  [Theory]
  [InlineData(new[] { "pwd" }, HttpStatusCode.Forbidden)]
  [InlineData(new[] { "pwd", "mfa" }, HttpStatusCode.OK)]
  public async Task RequiereMfa(string[] amr, HttpStatusCode estado)
    => Espera(await Get(Host(), "/mfa", Token(("amr", amr))), estado);

  /// <summary>
  /// auth_time 600 seconds ago exceeds the five-minute maximum, which the challenge reports as
  /// max_age=300; with amr pwd the test expects the same 401 even for a fresh auth_time.
  /// </summary>
  [Theory]
  [InlineData(0, "mfa", HttpStatusCode.OK)]
  [InlineData(-600, "mfa", HttpStatusCode.Unauthorized)]
  [InlineData(0, "pwd", HttpStatusCode.Unauthorized)]
  public async Task AutenticacionReciente(int segundos, string amr, HttpStatusCode estado)
  {
    var r = await Get(Host(), "/reciente", Token(("auth_time", Ahora + segundos), ("amr", new[] { amr })));
    Espera(r, estado);
    if (estado == HttpStatusCode.Unauthorized)
      Assert.Matches("^Bearer error=\"insufficient_user_authentication\",.*max_age=300$", r.Headers.WwwAuthenticate.ToString());
  }

  /// <summary>
  /// A zero maximum is refused while the policy is being built, not at request time.
  /// </summary>
  [Fact]
  public void AutenticacionRecienteSinMaximoPositivoSeRechaza()
    => Assert.Throws<ArgumentOutOfRangeException>(() => new AuthorizationPolicyBuilder().AutenticacionReciente(TimeSpan.Zero));

  /// <summary>
  /// scope is space-separated; a token lacking pedidos:leer gets 403 with an insufficient_scope
  /// challenge.
  /// </summary>
  [Theory]
  [InlineData("a pedidos:leer", HttpStatusCode.OK, null)]
  [InlineData("a b", HttpStatusCode.Forbidden, "Bearer error=\"insufficient_scope\"")]
  public async Task RequiereScope(string scope, HttpStatusCode estado, string? desafio)
    => Espera(await Get(Host(), "/pedidos", Token(("scope", scope))), estado, desafio);

  [Fact]
  public async Task UsuarioActualLeeLosClaimsDelToken()
  {
    var h = Host();
    Assert.Equal($"{Cuenta}|{Entidad}|{Soporte}|s9",
      await (await Get(h, "/yo", Token(("soporte", Soporte.ToString()), ("sid", "s9")))).Content.ReadAsStringAsync());
    // This token has no soporte claim, so Soporte is null and its segment interpolates as empty.
    Assert.Equal($"{Cuenta}|{Entidad}||s1", await (await Get(h, "/yo", Token())).Content.ReadAsStringAsync());
  }

  [Fact]
  public async Task PerfilDelEndpointUserInfoDelEmisor()
  {
    var userinfo = new UserInfoFalso();
    // Uses the same client name that UserInfoAcceso creates, so replacing its primary handler
    // routes userinfo calls to UserInfoFalso.
    var h = Host(b => b.Services.AddHttpClient("zenvaren-acceso-userinfo").ConfigurePrimaryHttpMessageHandler(() => userinfo));
    var token = Token(("name", "Ana"), ("email", "ana@emisor.test"));
    // The body is the record's ToString; name and email come back from the token through
    // UserInfoFalso.
    Assert.Equal("PerfilAcceso { Nombre = Ana, Email = ana@emisor.test }", await (await Get(h, "/perfil", token)).Content.ReadAsStringAsync());
    // Un `sub` distinto del token: la respuesta no se usa.
    userinfo.Sub = Guid.NewGuid().ToString();
    // A sub mismatch makes ObtenerAsync return null, which interpolates to an empty body with
    // status 200.
    Assert.Equal("", await (await Get(h, "/perfil", token)).Content.ReadAsStringAsync());
  }

  // Endpoint userinfo de prueba: responde con los claims del token Bearer que recibe.
  private sealed class UserInfoFalso : HttpMessageHandler
  {
    /// <summary>
    /// Null echoes the token subject; any other value makes userinfo answer for a different
    /// account.
    /// </summary>
    public string? Sub;
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage m, CancellationToken ct)
    {
      // Any other URL or scheme gets 404, which ObtenerAsync turns into null.
      if (m.RequestUri?.ToString() != Emisor + "/userinfo" || m.Headers.Authorization?.Scheme != "Bearer")
        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
      // Reads the token without validating it, since the host validated it before calling
      // userinfo.
      var t = new JsonWebToken(m.Headers.Authorization.Parameter);
      return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(JsonSerializer.Serialize(new
      {
        sub = Sub ?? t.Subject, name = t.GetPayloadValue<string>("name"), email = t.GetPayloadValue<string>("email")
      })) });
    }
  }

  // Recoge los avisos del registro de la biblioteca.
  private sealed class Registro : ILoggerProvider, ILogger
  {
    public readonly List<string> Mensajes = [];
    public ILogger CreateLogger(string categoria) => this;
    public IDisposable? BeginScope<T>(T estado) where T : notnull => null;
    /// <summary>
    /// Only warnings and above are collected.
    /// </summary>
    public bool IsEnabled(LogLevel nivel) => nivel >= LogLevel.Warning;
    public void Log<T>(LogLevel nivel, EventId id, T estado, Exception? e, Func<T, Exception?, string> formato)
    {
      // The lock guards the list against log calls from concurrent request threads.
      if (IsEnabled(nivel)) lock (Mensajes) Mensajes.Add(formato(estado, e));
    }
    public void Dispose() { }
  }
}
