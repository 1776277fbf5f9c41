/*
 * Builds the SavePoint Windows service host, binds GuardOptions to the "SavePoint" configuration
 * section, registers shared singletons and runs four hosted services.
 */
using SavePoint.Service;

HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(o => o.ServiceName = "SavePoint");
builder.Services.Configure<GuardOptions>(builder.Configuration.GetSection("SavePoint"));
builder.Services.AddSingleton<LocalStore>();
builder.Services.AddSingleton<AgentHub>();
builder.Services.AddSingleton<SyncBridge>();
builder.Services.AddSingleton(new HttpClient { Timeout = TimeSpan.FromSeconds(15) });
builder.Services.AddSingleton<ServerClient>();
// Resolved from the singleton, so the running pipe server is the same AgentHub instance injected
// elsewhere.
builder.Services.AddHostedService(sp => sp.GetRequiredService<AgentHub>());
builder.Services.AddHostedService<GuardWorker>();
builder.Services.AddHostedService<AgentLauncher>();
builder.Services.AddHostedService<SyncWorker>();
builder.Build().Run();
