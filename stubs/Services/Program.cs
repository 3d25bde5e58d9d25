// Stand-in services for the servers the MyAccount plugin calls, in one ASP.NET Core app: the device gateway
// (network time, public certificate, JSON web token) and the MyAccount identity service (token, revoke, OpenID
// configuration and keys) as plain sign-in stand-ins, and TechDirect (SOAP) and the Graph API (states) as small
// working replacements. The addresses match src/endPoints.json; the scripts give Kestrel a localhost certificate.

using StandInServices;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
WebApplication app = builder.Build();

DeviceGateway gateway = new DeviceGateway();
IdentityService identity = new IdentityService(app.Configuration);
TechDirectService techDirect = new TechDirectService(identity, app.Configuration);

app.MapGet("/satd/ntp", gateway.Time);
app.MapPost("/satd/certificate", gateway.Certificate);
app.MapPost("/satd/jwt", gateway.JsonWebToken);

app.MapPost("/myaccount/di/v3/fp/token", identity.Token);
app.MapPost("/myaccount/di/v3/fp/oidc/revoke", identity.Revoke);
app.MapGet("/myaccount/.well-known/openid-configuration", identity.Configuration);
app.MapGet("/myaccount/jwks", identity.Keys);

app.MapPost("/techdirect", techDirect.Handle);
app.MapPost("/graph", GraphApi.Countries);

app.Run();
