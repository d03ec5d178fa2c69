/*
 * Starts the web server in a fixed order. First it sets the cipher key material from configuration
 * and runs schema.sql against the MySQL database. Then it builds an Autofac root container with
 * the project's services and hosts ASP.NET Core in a child lifetime scope of that container. Once
 * the host is built, it seeds an administrator if no user exists. Last, it runs the pipeline
 * behind a middleware that turns the project's exceptions into status codes. The cipher keys and
 * schema come first because later steps encrypt and query.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authentication;
using MySqlConnector;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.Core.Database;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Server.UiHandlers;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;

var builder = WebApplication.CreateBuilder(args);
var configuration = builder.Configuration;
// Declared before the container so the ILoggerFactory registration can capture it; it stays null
// until builder.Build() assigns it.
WebApplication app = null;

// Convert.FromBase64String throws ArgumentNullException when a key is missing from configuration,
// so startup stops here before anything can encrypt with unset keys.
TripleDesCipher.SetKey(Convert.FromBase64String(configuration["Encryption:TripleDesKey"]));
TripleDesCipher.SetIv(Convert.FromBase64String(configuration["Encryption:TripleDesIv"]));
XmlEncryptionHelper.SetKeyMaterial(Convert.FromBase64String(configuration["Encryption:XmlKey"]));
XmlEncryptionHelper.SetIvMaterial(Convert.FromBase64String(configuration["Encryption:XmlIv"]));

// The connection is used only for the schema script and is disposed when the block ends.
await using (var connection = new MySqlConnection(configuration.GetConnectionString("Default")))
{
    await connection.OpenAsync();
    // The whole schema.sql is sent as one command on every start, so each start reapplies the
    // script before any service touches the database.
    await new MySqlCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")), connection).ExecuteNonQueryAsync();
}

// The project's services live in this root container; the framework's services are added in a
// child scope of it, so code that runs before the host (data protection) can resolve from it.
var containerBuilder = new ContainerBuilder();
containerBuilder.RegisterInstance<IConfiguration>(configuration);
// The lambda reads app only when ILoggerFactory is resolved. Resolving it before app is assigned
// would dereference null. ExternallyOwned keeps the container from disposing the host's factory.
containerBuilder.Register(_ => app.Services.GetRequiredService<ILoggerFactory>()).As<ILoggerFactory>().ExternallyOwned();
containerBuilder.RegisterType<ManicTimeDbConnection>().AsSelf();
containerBuilder.RegisterType<GlobalAppSettings>().AsSelf().SingleInstance();
// Without a lifetime this is per dependency, so each resolve takes a fresh snapshot of the global
// scope rather than one frozen at startup.
containerBuilder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshotForGlobalScope()).As<IGlobalAppSettingsSnapshot>();
containerBuilder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
containerBuilder.RegisterType<ServerRoleDatabase>().AsSelf().SingleInstance();
containerBuilder.RegisterType<PasswordHasher>().AsSelf().SingleInstance();
containerBuilder.RegisterType<TokenGenerator>().AsSelf().SingleInstance();
containerBuilder.RegisterType<AuthorizationTokenAccessor>().As<IAuthorizationTokenAccessor>();
containerBuilder.RegisterType<FileSystemXmlRepository>().AsSelf();
containerBuilder.RegisterType<ClientSettingsProvider>().AsSelf().SingleInstance();
containerBuilder.RegisterModule<UpdaterRegistrationModule>();
containerBuilder.RegisterType<TimelineService>().As<ITimelineService>();
containerBuilder.RegisterType<ChangeLogDatabase>().AsSelf();
containerBuilder.RegisterType<TimelineLockService>().AsSelf().SingleInstance();
containerBuilder.RegisterType<ServerTagTimelineService>().AsSelf();
containerBuilder.RegisterType<TagImportService>().AsSelf();
containerBuilder.RegisterType<ErrorHelper>().AsSelf();
containerBuilder.RegisterModule<MyTimelinesModule>();
containerBuilder.RegisterType<Mediator>().As<IMediator>();
// One cache over the program assembly is shared by every resolve.
containerBuilder.Register(_ => new RequestTypeCache(typeof(Program).Assembly)).AsSelf().SingleInstance();
// Registers each type in the program assembly that closes IRequestHandler<,>, so the mediator can
// resolve any handler defined there without listing it.
containerBuilder.RegisterAssemblyTypes(typeof(Program).Assembly).AsClosedTypesOf(typeof(IRequestHandler<,>));
containerBuilder.RegisterUiHandlers();
containerBuilder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>));
// Built from the resolving lifetime scope, so code asking for IServiceProvider sees that scope's
// registrations. The container never disposes it.
containerBuilder.Register(c => new AutofacServiceProvider(c.Resolve<ILifetimeScope>())).As<IServiceProvider>().ExternallyOwned();
containerBuilder.RegisterType<UserService>().AsSelf().As<IUserService>().SingleInstance();
containerBuilder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>();
containerBuilder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>();
containerBuilder.RegisterType<UserContextScopeFactory>().As<IUserContextScopeFactory>();
containerBuilder.RegisterType<UserPermissionsService>().As<IUserPermissionsService>();
// These types have no lifetime given, so each resolve creates a new instance.
containerBuilder.RegisterTypes(typeof(TeamDatabase), typeof(LeaveService), typeof(LeaveTypeDatabase), typeof(AnnualLeaveDatabase),
    typeof(TagCombinationListDatabase), typeof(NotificationService), typeof(ScreenshotsDiagnosticsService), typeof(AssignmentUpdaterFactory)).AsSelf();
containerBuilder.RegisterModule<ManicTimeAuthenticationModule>();
var container = containerBuilder.Build();

// Host registrations go into a child scope of the root container. Controllers see both sets of
// services, while the root alone holds the project's services.
builder.Host.UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(container));
builder.Services.AddHttpContextAccessor();
builder.Services.AddControllers().AddNewtonsoftJson();
// Making this scheme the default lets AuthenticateAsync run without naming a scheme; passing null
// means no options are configured.
builder.Services.AddAuthentication(ManicTimeAuthenticationModule.Scheme)
    .AddScheme<AuthenticationSchemeOptions, ManicTimeAuthenticationHandler>(ManicTimeAuthenticationModule.Scheme, null);
builder.Services.AddAuthorization();
builder.Services.AddApplicationInsightsTelemetry();
builder.Services.Configure<AppInsightsSamplingSettings>(configuration.GetSection("AppInsightsSampling"));
builder.Services.AddAutofacKeyManagement(container);

app = builder.Build();

// The administrator of the first start, invited and activated when the users table is empty.
var userDatabase = app.Services.GetRequiredService<IUserDatabase>();
// Marked-as-deleted users are counted too, so seeding happens only on a truly empty table and a
// deleted administrator is not recreated.
if ((await userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, default)).Length == 0)
{
    var email = configuration["Administrator:Email"];
    var userService = app.Services.GetRequiredService<UserService>();
    var tokenGenerator = app.Services.GetRequiredService<TokenGenerator>();
    // The same lock secret creates the user locked and then unlocks it. If the secrets differed,
    // the unlock would not match the created user.
    var lockSecret = tokenGenerator.Generate();
    await userService.CreateUserAsync(new ManicTimeUser(email, email, lockSecret: lockSecret), default);
    // The unlock call supplies the configured password and two freshly generated tokens. The
    // returned user carries the UserId needed for the role assignment.
    var administrator = await userService.UnlockUserAsync(new ManicTimeUser(email, email, configuration["Administrator:Password"],
        tokenGenerator.Generate(), tokenGenerator.Generate(), lockSecret), default);
    await app.Services.GetRequiredService<ServerRoleDatabase>().AddUserToRoleAsync(administrator.UserId, ServerRoleDatabase.Administrators, default);
}

// The project's exceptions answer with a status of their own.
app.Use(async (context, next) =>
{
    // Registered before routing, so this handler wraps every later middleware and controller.
    try
    {
        await next(context);
    }
    catch (Exception e) when (StatusOf(e) is int status && !context.Response.HasStarted)
    {
        context.Response.StatusCode = status;
        // The body is the exception message as plain text.
        await context.Response.WriteAsync(e.Message);
    }
});
// Order matters here. Authentication sets the user before UseUi runs, and UseUi runs before
// authorization and the controllers.
app.UseRouting();
app.UseAuthentication();
app.UseUi();
app.UseAuthorization();
app.MapControllers();
app.ConfigureAppInsights();
app.Run();

// Maps only the project's exception types. For example, NotFoundException gives 404, and any other
// exception gives null so the middleware rethrows it.
static int? StatusOf(Exception exception) => exception switch
{
    NotAuthorizedException => StatusCodes.Status403Forbidden,
    NotFoundException => StatusCodes.Status404NotFound,
    OperationValidationException or ArgumentValidationException => StatusCodes.Status400BadRequest,
    _ => null,
};

public partial class Program
{
}
