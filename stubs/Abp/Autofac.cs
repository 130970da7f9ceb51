// Stand-in for Volo.Abp.Autofac: Autofac as the service provider, with property injection for the
// conventionally registered services (public settable properties that are still null).
using System.Reflection;
using Autofac;
using Autofac.Core.Resolving.Pipeline;
using Autofac.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;

namespace Microsoft.Extensions.Hosting
{
    public static class AbpAutofacHostBuilderExtensions
    {
        public static IHostBuilder UseAutofac(this IHostBuilder hostBuilder) =>
            hostBuilder.UseServiceProviderFactory(new AutofacServiceProviderFactory(builder =>
                builder.ComponentRegistryBuilder.Registered += (_, e) =>
                {
                    var type = e.ComponentRegistration.Activator.LimitType;
                    // Only components marked with a lifetime interface get property injection, and
                    // no interceptors are added. ABP covers every component of its module
                    // assemblies and adds unit-of-work, validation and authorization interceptors.
                    if (!typeof(ITransientDependency).IsAssignableFrom(type) && !typeof(IScopedDependency).IsAssignableFrom(type) &&
                        !typeof(ISingletonDependency).IsAssignableFrom(type)) return;
                    e.ComponentRegistration.PipelineBuilding += (_, pipeline) => pipeline.Use(PipelinePhase.Activation,
                        MiddlewareInsertionMode.EndOfPhase, (context, next) =>
                        {
                            next(context);
                            InjectProperties(context, context.Instance!);
                        });
                }));

        private static void InjectProperties(ResolveRequestContext context, object instance)
        {
            foreach (var property in instance.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.SetMethod?.IsPublic != true || property.GetIndexParameters().Length > 0 ||
                    property.PropertyType.IsValueType || property.PropertyType == typeof(string) ||
                    property.GetValue(instance) != null) continue;
                if (context.TryResolve(property.PropertyType, out var value)) property.SetValue(instance, value);
            }
        }
    }
}
