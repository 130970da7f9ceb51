// Stand-in for ABP's auto API controllers (Volo.Abp.AspNetCore.Mvc) and the authorization and unit-of-work interceptors behind them.
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.Domain.Entities;
using Volo.Abp.ExceptionHandling;

namespace Jalrinix.WorkOrder;

/// <summary>
/// Stand-in for ABP's auto API controllers and the interceptors behind them: every application service of the
/// assembly answers POST /api/app/{service}/{method} with a JSON body holding one property per parameter.
/// </summary>
public static class ApplicationServiceEndpoints
{
    /// <summary>
    /// Results and errors are written camel-cased, and reference loops in entity graphs are skipped
    /// instead of throwing.
    /// </summary>
    private static readonly JsonSerializerSettings JsonSettings = new()
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore
    };

    /// <summary>
    /// Scans the assembly once at startup and maps a single POST route that dispatches on the
    /// service and method segments of the path.
    /// </summary>
    public static void MapApplicationServices(this WebApplication app, Assembly assembly)
    {
        // Keys are service/method in kebab case; TryAdd keeps the first mapping found when two
        // interfaces or classes produce the same key.
        var methods = new Dictionary<string, (Type Service, MethodInfo Method, MethodInfo Implementation)>();
        foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && typeof(IApplicationService).IsAssignableFrom(t)))
        {
            // Each application-service interface the class implements gets its own routes,
            // excluding the IApplicationService marker itself.
            foreach (var service in type.GetInterfaces().Where(i => i != typeof(IApplicationService) && typeof(IApplicationService).IsAssignableFrom(i)))
            {
                var map = type.GetInterfaceMap(service);
                var name = Kebab(Regex.Replace(service.Name[1..], "AppService$", ""));
                for (var i = 0; i < map.InterfaceMethods.Length; i++)
                {
                    // An Async suffix is dropped, so GetListAsync maps to get-list; the interface
                    // method is kept for binding and invoking, the target method for attribute
                    // lookups.
                    methods.TryAdd($"{name}/{Kebab(Regex.Replace(map.InterfaceMethods[i].Name, "Async$", ""))}",
                        (service, map.InterfaceMethods[i], map.TargetMethods[i]));
                }
            }
        }

        app.MapPost("/api/app/{service}/{method}", async (HttpContext http, string service, string method) =>
        {
            // Unknown service/method pairs return 404 before any authorization.
            if (!methods.TryGetValue($"{service}/{method}", out var target)) return Results.NotFound();
            try
            {
                // Authorization runs before the body is read.
                await AuthorizeAsync(http, target.Implementation);
                var body = await new StreamReader(http.Request.Body).ReadToEndAsync();
                // An empty body binds every parameter from defaults; malformed JSON throws a
                // Newtonsoft JsonException that Error answers with 400.
                var arguments = Bind(target.Method, string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body));
                // The service is resolved by its interface from the request services and invoked
                // through the interface method.
                var task = (Task)target.Method.Invoke(http.RequestServices.GetRequiredService(target.Service), arguments)!;
                await task;
                // Changes are saved only after the method has completed; an exception skips the
                // save.
                await http.RequestServices.GetRequiredService<DbContext>().SaveChangesAsync();
                // For Task<T> the completed task's Result property is read; a plain Task gives no
                // result.
                var result = target.Method.ReturnType.IsGenericType ? task.GetType().GetProperty("Result")!.GetValue(task) : null;
                // A null result also answers 204 No Content.
                return result == null ? Results.NoContent() : Results.Text(JsonConvert.SerializeObject(result, JsonSettings), "application/json");
            }
            catch (Exception exception)
            {
                // Reflection wraps the service's exception in TargetInvocationException, so it is
                // unwrapped for Error to map the real exception type.
                return Error(http, exception is TargetInvocationException { InnerException: not null } ? exception.InnerException : exception);
            }
        });
    }

    /// <summary>[Authorize] on class or method needs a signed-in user, [Authorize("X")] permission X; [AllowAnonymous] lifts both.</summary>
    private static async Task AuthorizeAsync(HttpContext http, MethodInfo implementation)
    {
        // Method and class attributes are checked together, so [AllowAnonymous] on either level
        // skips all checks.
        var attributes = implementation.GetCustomAttributes(true).Concat(implementation.DeclaringType!.GetCustomAttributes(true)).ToList();
        if (attributes.OfType<IAllowAnonymous>().Any()) return;
        var authorizeAttributes = attributes.OfType<AuthorizeAttribute>().ToList();
        // Without any Authorize attribute the method is open.
        if (authorizeAttributes.Count == 0) return;
        // Any Authorize attribute needs an authenticated user, even one without a policy.
        if (http.User.Identity?.IsAuthenticated != true) throw new AbpAuthorizationException("The user is not signed in.");
        var permissionChecker = http.RequestServices.GetRequiredService<IPermissionChecker>();
        // Every named policy is checked as a permission and all must be granted: [Authorize("A")]
        // on the class and [Authorize("B")] on the method need both A and B.
        foreach (var policy in authorizeAttributes.Select(a => a.Policy).Where(p => p != null))
        {
            if (!await permissionChecker.IsGrantedAsync(http.User, policy!))
                throw new AbpAuthorizationException($"The permission {policy} is not granted.");
        }
    }

    private static object?[] Bind(MethodInfo method, JObject body) => method.GetParameters().Select(p =>
    {
        // Body properties match parameter names ignoring case, and the token is converted to the
        // parameter type by JSON.NET.
        var token = body.GetValue(p.Name!, StringComparison.OrdinalIgnoreCase);
        if (token != null) return token.ToObject(p.ParameterType);
        if (p.HasDefaultValue) return p.DefaultValue;
        // A missing property takes the declared default, else default for value types or null.
        return p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null;
    }).ToArray();

    private static IResult Error(HttpContext http, Exception exception)
    {
        // The first matching case wins: authorization failures give 401 when not signed in and 403
        // when signed in, missing entities 404, user-friendly or business exceptions 403, bad
        // input 400, and anything else 500.
        var status = exception switch
        {
            AbpAuthorizationException => http.User.Identity?.IsAuthenticated == true ? 403 : 401,
            EntityNotFoundException => 404,
            IUserFriendlyException or IBusinessException => 403,
            JsonException or FormatException or ArgumentException => 400,
            _ => 500
        };
        // Only 500 responses are logged.
        if (status == 500) http.RequestServices.GetRequiredService<ILogger<WorkOrderHttpApiHostModule>>().LogError(exception, "Request failed");
        // The code is taken from IHasErrorCode and is null for other exceptions; the body has the
        // form {"error":{"code":...,"message":...}}.
        var error = new { code = (exception as IHasErrorCode)?.Code, message = exception.Message };
        return Results.Text(JsonConvert.SerializeObject(new { error }, JsonSettings), "application/json", statusCode: status);
    }

    /// <summary>
    /// Puts a hyphen before each capital that follows a lowercase letter or digit, then lowercases:
    /// GetListByIds becomes get-list-by-ids, while a run of capitals stays joined, so GetESCPush
    /// becomes get-escpush.
    /// </summary>
    private static string Kebab(string name) => Regex.Replace(name, "(?<=[a-z0-9])([A-Z])", "-$1").ToLowerInvariant();
}
