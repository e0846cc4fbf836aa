/*
 * Job states: hidden, running or paused.
 */
namespace UI.ViewModels
{
    public enum JobState
    {
        Hidden,
        Running,
        Paused
    }
}
