/*
 * Routed event arguments carrying the file paths of a drop, set once in the constructor and
 * read-only afterwards.
 */
using System.Collections.Generic;
using Avalonia.Interactivity;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.DropZone;

public class FilesDroppedEventArgs : RoutedEventArgs
{
    public IReadOnlyList<string> FilePaths { get; }

    public FilesDroppedEventArgs(RoutedEvent routedEvent, IReadOnlyList<string> filePaths)
        : base(routedEvent) => FilePaths = filePaths;
}
