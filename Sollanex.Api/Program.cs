using System.Text.Json.Serialization;
using Syncfusion.Licensing;
using Sollanex.Api.Infrastructure;
using Sollanex.Api.Modules.Assistant;
using Sollanex.Api.Modules.Brief;
using Sollanex.Api.Modules.Connectors;
using Sollanex.Api.Modules.Documents;
using Sollanex.Api.Modules.Mcp;
using Sollanex.Api.Modules.Projects;
using Sollanex.Api.Modules.Reference;
using Sollanex.Api.Modules.Signing;
using Sollanex.Api.Modules.Templates;
using Sollanex.Api.Modules.Versions;
using Sollanex.Core;
using Sollanex.Core.Data;

var builder = WebApplication.CreateBuilder(args);

if (builder.Configuration["Syncfusion:LicenseKey"] is { Length: > 0 } syncfusionLicense)
    SyncfusionLicenseProvider.RegisterLicense(syncfusionLicense);

// A relative path is resolved against the content root, not the working directory, so the data
// folder does not move with where the process is started.
var dataPath = Path.GetFullPath(
    builder.Configuration["Sollanex:DataPath"] ?? "data", builder.Environment.ContentRootPath);
Directory.CreateDirectory(dataPath);
var dbPath = Path.Combine(dataPath, "sollanex.db");

builder.Services.AddSollanexData($"Data Source={dbPath}");

// There is no login yet — every request is the one development user.
builder.Services.AddScoped<IUserContext, DevelopmentUserContext>();

// With a signed pack configured, the verification keys are read from standard input
// instead of the command line, once, before any request is served: the templates key
// first, then the connectors key.
var templatesKey = builder.Configuration["Templates:Pack"] is { Length: > 0 }
    ? Console.In.ReadLine()?.Trim() : null;
// Read only after the templates key, and only when that key was read. Standard input lines are
// consumed in order, so without a pack neither key is read and both stay null.
var connectorsKey = templatesKey is not null ? Console.In.ReadLine()?.Trim() : null;
builder.Services.AddSingleton(_ =>
    new TemplateLibrary(TemplatesSetup.From(builder.Configuration, builder.Environment, templatesKey)));

// The bundled list of Saudi regions and cities the brief's city questions are answered from.
// One read, held for the life of the process: it never changes once shipped.
builder.Services.AddSingleton<SaudiCities>();

// The MCP connector registry, created once and shared.
builder.Services.AddSingleton(
    services => new McpServers(
        McpSetup.From(builder.Configuration, builder.Environment, dataPath),
        services.GetRequiredService<TemplateLibrary>(),
        services.GetRequiredService<ILoggerFactory>()));

// The stored files of the study briefs (attachments and information files), one folder per
// project under the data path.
builder.Services.AddSingleton(_ => BriefFiles.In(dataPath));
builder.Services.AddScoped<BriefStore>();

// The structured information drawer.
builder.Services.AddScoped<InformationStore>();
builder.Services.AddScoped<StudyPurge>();
builder.Services.AddHostedService<RecentlyDeletedCleanup>();

builder.Services.AddSingleton<AssistantKey>();
// Assistant responses can run for minutes, hence the long request timeout. The five-minute
// lifetime still recycles pooled connections so DNS changes are picked up.
builder.Services.AddHttpClient<OpenAiResponses>(http => http.Timeout = TimeSpan.FromMinutes(10))
    .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
    {
        PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        ConnectTimeout = TimeSpan.FromSeconds(20),
    });
var connectorClients = new[]
{
    builder.Services.AddHttpClient<ConnectorAccounts>(http => http.Timeout = TimeSpan.FromSeconds(30)),
    builder.Services.AddHttpClient<IConnectorApi, ConnectorApi>(),
};
// The connectors' services have fixed addresses; a stand-in named here answers in their place.
if (builder.Configuration["Connectors:ServicesUrl"] is { Length: > 0 } servicesUrl)
    foreach (var client in connectorClients) client.AddHttpMessageHandler(() => new ConnectorStandIn(servicesUrl));
builder.Services.AddHttpClient<IConnectorRenewal, ConnectorRenewal>();
builder.Services.AddSingleton(services => ConnectorSecrets.From(connectorsKey, dataPath,
    services.GetRequiredService<ILoggerFactory>().CreateLogger("Connectors")));
builder.Services.AddScoped<AssistantPhases>();
// One for the process: it holds the answers running in the background, one per project.
builder.Services.AddSingleton<ChatRunner>();

builder.Services.AddScoped<SigningService>();
builder.Services.AddHttpClient<ISigningCloud, SigningCloud>();
// One for the process, so the routes and the background sync take the same per-project locks.
builder.Services.AddSingleton<SigningLocks>();
builder.Services.AddHostedService<SigningSync>();

// One working agent for the whole process: it wakes on a study's work and drains
// the jobs across every study at once until no study has work left.
builder.Services.AddSingleton<AssistantRunner>();
// Resolves the registered singleton instead of registering the type again, so the hosted loop and
// anything that injects AssistantRunner share one instance. AddHostedService<AssistantRunner>()
// would build a second one.
builder.Services.AddHostedService(services => services.GetRequiredService<AssistantRunner>());
builder.Services.AddHostedService<ParentWatch>();

builder.Services.AddProblemDetails();
builder.Services.AddValidation();
builder.Services.AddOpenApi();

builder.Services.ConfigureHttpJsonOptions(o =>
    o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));

builder.Services.AddHealthChecks().AddDbContextCheck<SollanexDbContext>("database", tags: ["ready"]);

var app = builder.Build();
// Read now, so a template that names an MCP server neither it nor the app has stops the start.
app.Services.GetRequiredService<McpServers>();
// Registered before EngineKey so exceptions thrown there also become problem details.
app.UseExceptionHandler();
app.UseStatusCodePages();
app.UseMiddleware<EngineKey>();
if (app.Environment.IsDevelopment())
    app.MapOpenApi();

// In a release the local database is reset when it is older than this build's
// migration set, so the migrations never start from the middle.
if (app.Environment.IsProduction())
    LocalDatabase.ResetIfOlder(dataPath, app.Logger);

// Migrations run before the engine serves a request.
await LocalDatabase.PrepareAsync(app.Services, dbPath, app.Logger);

// No checks run here. The endpoint answers healthy whenever the process can serve a request, so a
// database fault fails readiness only.
app.MapHealthChecks("/health/live", new() { Predicate = _ => false });
app.MapHealthChecks("/health/ready", new() { Predicate = c => c.Tags.Contains("ready") });

app.MapProjectEndpoints();
app.MapFolderEndpoints();
app.MapOwnTemplateEndpoints();
app.MapConnectorEndpoints();
app.MapStudyLifecycleEndpoints();
app.MapTemplateEndpoints();
app.MapBriefEndpoints();
app.MapReferenceEndpoints();
app.MapDocumentEndpoints();
app.MapVersionEndpoints();
app.MapMcpEndpoints();
app.MapAssistantEndpoints();
app.MapChatEndpoints();
app.MapSigningEndpoints();

app.Run();

public sealed class EngineEntryPoint;
