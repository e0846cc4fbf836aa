// Stand-in for System.Management (WMI), which runs only on Windows: the members that
// BusinessLogic's WindowsVolumeChangedNotifier calls. The watcher serves its one query, instance
// events of Win32_LogicalDisk: it polls the Linux mount table (/proc/self/mounts, or the file that
// the MANAGEMENT_MOUNT_TABLE environment variable names) at the query's WITHIN interval and raises
// __InstanceCreationEvent / __InstanceDeletionEvent whose TargetInstance has the mount point as Name.
using System.Globalization;
using System.Text.RegularExpressions;

namespace System.Management;

public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

public class EventArrivedEventArgs : EventArgs
{
    internal EventArrivedEventArgs(ManagementBaseObject newEvent) => NewEvent = newEvent;

    public ManagementBaseObject NewEvent { get; }
}

public class ManagementPath
{
    internal ManagementPath(string className) => ClassName = className;

    public string ClassName { get; }
}

public class ManagementBaseObject
{
    private readonly Dictionary<string, object?> _properties;

    internal ManagementBaseObject(string className, Dictionary<string, object?> properties)
    {
        ClassPath = new ManagementPath(className);
        _properties = new(properties, StringComparer.OrdinalIgnoreCase);
    }

    public ManagementPath ClassPath { get; }

    public object? this[string propertyName] =>
        _properties.TryGetValue(propertyName, out var value) ? value : throw new ManagementException("Not found");
}

public class ManagementException : Exception
{
    public ManagementException(string message) : base(message) { }
}

public class ManagementEventWatcher : IDisposable
{
    private const string MountTableVariable = "MANAGEMENT_MOUNT_TABLE";
    private readonly TimeSpan _interval;
    private readonly object _gate = new();
    private Timer? _timer;
    private HashSet<string> _mountPoints = [];

    public ManagementEventWatcher(string query)
    {
        if (!query.Contains("Win32_LogicalDisk", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"Only Win32_LogicalDisk events are served on this platform: {query}");

        var within = Regex.Match(query, @"\bWITHIN\s+([0-9.]+)", RegexOptions.IgnoreCase);
        _interval = TimeSpan.FromSeconds(within.Success ? double.Parse(within.Groups[1].Value, CultureInfo.InvariantCulture) : 1);
    }

    public event EventArrivedEventHandler? EventArrived;

    public void Start()
    {
        lock (_gate)
        {
            if (_timer is not null) return;
            _mountPoints = ReadMountPoints();
            _timer = new Timer(_ => Poll(), null, _interval, Timeout.InfiniteTimeSpan);
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    public void Dispose() => Stop();

    /// <summary>Compares the mount table with the last reading and raises one event per change.</summary>
    private void Poll()
    {
        var current = ReadMountPoints();
        foreach (var removed in _mountPoints.Except(current))
            Raise("__InstanceDeletionEvent", removed);
        foreach (var added in current.Except(_mountPoints))
            Raise("__InstanceCreationEvent", added);
        _mountPoints = current;

        lock (_gate)
            _timer?.Change(_interval, Timeout.InfiniteTimeSpan);
    }

    private void Raise(string eventClass, string mountPoint)
    {
        var disk = new ManagementBaseObject("Win32_LogicalDisk", new() { ["Name"] = mountPoint, ["DeviceID"] = mountPoint });
        EventArrived?.Invoke(this, new EventArrivedEventArgs(new ManagementBaseObject(eventClass, new() { ["TargetInstance"] = disk })));
    }

    /// <summary>The second field of each mount table line, with its octal escapes (\040 for a space) decoded.</summary>
    private static HashSet<string> ReadMountPoints()
    {
        var path = Environment.GetEnvironmentVariable(MountTableVariable) is { Length: > 0 } named ? named : "/proc/self/mounts";
        return File.ReadLines(path)
            .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(fields => fields.Length > 1)
            .Select(fields => Regex.Replace(fields[1], @"\\([0-7]{3})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 8)).ToString()))
            .ToHashSet();
    }
}
