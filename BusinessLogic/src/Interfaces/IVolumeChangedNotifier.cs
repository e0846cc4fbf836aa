/*
 * Starts and stops volume-change notifications through a paired Initialize and Deinitialize.
 */
namespace BusinessLogic.Interfaces;

public interface IVolumeChangedNotifier
{
    void Initialize();
    void Deinitialize();
}
