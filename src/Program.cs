/*
 * Registers MVC controllers and views, binds the ConnectionStrings section to Connections, and
 * routes requests by controller, action and optional id, with Home/Index as the default.
 */
using DapperStart.Models;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllersWithViews();
builder.Services.Configure<Connections>(builder.Configuration.GetSection("ConnectionStrings"));

var app = builder.Build();
app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
app.Run();
