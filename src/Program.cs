using Autofac;
using Autofac.Extensions.DependencyInjection;
using MySqlConnector;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Core.Database;

var builder = WebApplication.CreateBuilder(args);
var configuration = builder.Configuration;

TripleDesCipher.SetKey(Convert.FromBase64String(configuration["Encryption:TripleDesKey"]));
TripleDesCipher.SetIv(Convert.FromBase64String(configuration["Encryption:TripleDesIv"]));
XmlEncryptionHelper.SetKeyMaterial(Convert.FromBase64String(configuration["Encryption:XmlKey"]));
XmlEncryptionHelper.SetIvMaterial(Convert.FromBase64String(configuration["Encryption:XmlIv"]));

await using (var connection = new MySqlConnection(configuration.GetConnectionString("Default")))
{
    await connection.OpenAsync();
    await new MySqlCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")), connection).ExecuteNonQueryAsync();
}

// The project's services live in this root container; the framework's services are added in a
// child scope of it, so code that runs before the host (data protection) can resolve from it.
var containerBuilder = new ContainerBuilder();
containerBuilder.RegisterInstance<IConfiguration>(configuration);
containerBuilder.RegisterType<ManicTimeDbConnection>().AsSelf();
var container = containerBuilder.Build();

builder.Host.UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(container));
builder.Services.AddControllers().AddNewtonsoftJson();
builder.Services.AddAuthentication();
builder.Services.AddAuthorization();
builder.Services.AddApplicationInsightsTelemetry();
builder.Services.Configure<AppInsightsSamplingSettings>(configuration.GetSection("AppInsightsSampling"));

var app = builder.Build();
app.UseRouting();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.ConfigureAppInsights();
app.Run();

public partial class Program
{
}
