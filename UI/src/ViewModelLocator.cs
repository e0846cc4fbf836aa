using System;

namespace UI;

public class ViewModelLocator
{
    /// <summary>
    /// ViewModel locator needs to have access to the built service provider.
    /// </summary>
    public static IServiceProvider Services { get; set; }

    /// <summary>
    /// Resolves the ViewModel for a View type by replacing "View" with "ViewModel" in its full type name.
    /// </summary>
    public static object? ResolveViewModel(Type viewType)
    {
        // Every "View" is replaced, so UI.Views.FooView becomes UI.ViewModels.FooViewModel. A type
        // that isn't found, or isn't registered in the container, gives null.
        var viewModelType =
            Type.GetType(viewType.FullName!.Replace("View", "ViewModel", StringComparison.Ordinal));

        if (viewModelType is null)
            return null;

        return Services?.GetService(viewModelType);
    }
}
