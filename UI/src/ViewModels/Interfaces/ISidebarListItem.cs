/*
 * Lets a sidebar list entry switch into or out of a loading state.
 */
namespace UI.ViewModels.Interfaces
{
    public interface ISidebarListItem
    {
        void SetLoadingState(bool isLoading);
    }
}
