namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.JSInterop;

/// <summary>
/// Marks a method as invokable from JavaScript.
/// Methods with this attribute can be called from the client-side JavaScript code.
/// </summary>
/// <example>
/// [JSInvokable("DotNetMethodName")]
/// public static string MyMethod(string input) { return input.ToUpper(); }
/// </example>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
public sealed class JSInvokableAttribute : Attribute
{
    public JSInvokableAttribute()
    {
        
    }

    /// <summary>
    /// The parameterless constructor leaves Identifier null.
    /// </summary>
    public JSInvokableAttribute(string identifier)
    {
        Identifier = identifier;
    }

    public string Identifier { get; }
}
