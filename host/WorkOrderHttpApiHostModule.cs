using Jalrinix.WorkOrder.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Volo.Abp;
using Volo.Abp.AutoMapper;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Modularity;

namespace Jalrinix.WorkOrder;

/// <summary>
/// The host: SQLite through the connection string "Default", the schema created at start, the object maps built
/// and validated at start, and the application services served by the API stand-in.
/// </summary>
[DependsOn(typeof(WorkOrderApplicationModule), typeof(WorkOrderEntityFrameworkCoreModule))]
public class WorkOrderHttpApiHostModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var connectionString = context.Services.GetConfiguration().GetConnectionString("Default");
        Configure<AbpDbContextOptions>(options => options.Configure(builder => builder.UseSqlite(connectionString)));
    }

    public override void OnApplicationInitialization(ApplicationInitializationContext context)
    {
        using var scope = context.ServiceProvider.CreateScope();
        scope.ServiceProvider.GetRequiredService<WorkOrderDbContext>().Database.EnsureCreated();
        _ = scope.ServiceProvider.GetRequiredService<IMapperAccessor>().Mapper;
    }

    /// <summary>Composes the host; <paramref name="configure"/> lets a test adjust the builder before it is built.</summary>
    public static async Task<WebApplication> BuildAsync(string[] args, Action<WebApplicationBuilder>? configure = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        configure?.Invoke(builder);
        builder.Host.UseAutofac();
        var application = await builder.Services.AddApplicationAsync<WorkOrderHttpApiHostModule>();
        var app = builder.Build();
        await application.InitializeAsync(app.Services);
        app.UseAuthentication();
        app.MapApplicationServices(typeof(WorkOrderApplicationModule).Assembly);
        return app;
    }
}
