/*
 * Begin returns a disposable, so an activity can be scoped with using.
 */
using System;

namespace UI.Common
{
    public interface IProcessingActivity
    {
        IDisposable Begin();
    }
}
