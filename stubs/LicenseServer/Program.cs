// Stand-in for the licence server that the desktop signs in against (setting PocketBaseUrl,
// PocketBaseLicenseService). The real server cannot be had here. This one refuses every sign-in,
// so the licence check stays in force: no user gets a licence from it.
var app = WebApplication.Create(args);

app.MapPost("/api/collections/users/auth-with-password", () =>
    Results.Json(new { status = 400, message = "Credenciales inválidas." }, statusCode: 400));

app.Run();
