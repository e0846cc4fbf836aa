/*
 * Builds a view for a view model by renaming its type.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using UI.ViewModels;

namespace UI;

/// <summary>
/// Given a view model, returns the corresponding view if possible.
/// </summary>
public class ViewLocator : IDataTemplate, ITemplate<object?, Control?>
{
    public Control? Build(object? param)
    {
        if (param is null)
            return null;

        // Replaces every "ViewModel" in the full name, so UI.ViewModels.MainWindowViewModel
        // becomes UI.Views.MainWindowView.
        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = Type.GetType(name);

        if (type != null)
        {
            // The view needs a public parameterless constructor.
            return (Control)Activator.CreateInstance(type)!;
        }

        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data)
    {
        // Only ViewModelBase instances use this template.
        return data is ViewModelBase;
    }
}
