using System.Reflection;
using System.Text.Json;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.JSInterop;

/// <summary>
/// Runs the .NET methods script asks for: instance methods of tracked objects and static methods of
/// loaded assemblies, found by their <see cref="JSInvokableAttribute"/> identifier (or their name when
/// the attribute has none). JSON arguments are converted to the parameter types.
/// </summary>
public sealed class DotNetDispatcher
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly DotNetObjectReferenceTracker _tracker;

    public DotNetDispatcher(DotNetObjectReferenceTracker tracker) => _tracker = tracker;

    public Task<object?> InvokeInstanceAsync(long dotNetObjectId, string methodIdentifier, object?[]? args)
    {
        if (!_tracker.TryGet(dotNetObjectId, out var reference) || reference is null)
            throw new ArgumentException($"There is no tracked object with id {dotNetObjectId}.", nameof(dotNetObjectId));

        var target = reference.Value;
        var method = FindMethod(target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance), methodIdentifier);
        return InvokeAsync(method, target, args);
    }

    public Task<object?> InvokeStaticAsync(string? assemblyName, string methodIdentifier, object?[]? args)
    {
        var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == assemblyName)
            ?? throw new ArgumentException($"The assembly '{assemblyName}' is not loaded.", nameof(assemblyName));
        var method = FindMethod(
            assembly.GetExportedTypes().SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static)),
            methodIdentifier);
        return InvokeAsync(method, null, args);
    }

    private static MethodInfo FindMethod(IEnumerable<MethodInfo> methods, string methodIdentifier) =>
        methods.FirstOrDefault(m => m.GetCustomAttribute<JSInvokableAttribute>() is { } attribute
                                    && (attribute.Identifier ?? m.Name) == methodIdentifier)
        ?? throw new ArgumentException($"No [JSInvokable] method '{methodIdentifier}' was found.", nameof(methodIdentifier));

    private static async Task<object?> InvokeAsync(MethodInfo method, object? target, object?[]? args)
    {
        var parameters = method.GetParameters();
        args ??= [];
        if (args.Length != parameters.Length)
            throw new ArgumentException($"'{method.Name}' takes {parameters.Length} arguments, got {args.Length}.");

        var converted = new object?[args.Length];
        for (var i = 0; i < args.Length; i++)
        {
            converted[i] = args[i] switch
            {
                JsonElement element => element.Deserialize(parameters[i].ParameterType, JsonOptions),
                var value => value,
            };
        }

        var result = method.Invoke(target, converted);
        if (result is Task task)
        {
            await task;
            var resultProperty = task.GetType().GetProperty("Result");
            return resultProperty != null && method.ReturnType.IsGenericType ? resultProperty.GetValue(task) : null;
        }

        return result;
    }
}
