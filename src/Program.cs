// Registers MVC controllers and a named cookie authentication scheme, then serves mapped
// controllers.
var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllersWithViews();
builder.Services.AddAuthentication().AddCookie("PeldanorCookieAuthenticationScheme");
var app = builder.Build();
app.MapControllers();
app.Run();
