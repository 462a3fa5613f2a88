// The example host: one in-memory tenant store under the seven client interfaces, the console
// error logger, and one interactive page at "/" that renders TenantList. The three settings can be
// given as switches, for example --CanManage false.
using Stubs;
using TELTATRO.Common.Logging;

var builder = WebApplication.CreateBuilder(args);
// Serves _framework/blazor.web.js from the build output in any environment, not only Development.
builder.WebHost.UseStaticWebAssets();
builder.Services.AddRazorComponents().AddInteractiveServerComponents();

builder.Services.AddInMemoryTenantStore(new InMemoryTenantStore(builder.Configuration.GetValue("CanManage", true)));
builder.Services.AddSingleton<IErrorLogger, ConsoleErrorLogger>();
builder.Services.AddSingleton(new TenantListSettings(
    builder.Configuration.GetValue("TurnOffEventStoresConfiguration", false),
    builder.Configuration["DefaultDataStoreType"]));

var app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<Example.App>().AddInteractiveServerRenderMode();
app.Run();

/// <summary>The TenantList parameters that the host takes from its configuration.</summary>
public record TenantListSettings(bool TurnOffEventStoresConfiguration, string? DefaultDataStoreType);
