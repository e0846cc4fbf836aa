/*
 * Pool policy that builds each new SDK controller through the injected factory and accepts every
 * controller handed back for reuse.
 */
using Microsoft.Extensions.ObjectPool;
using FenleNex.Win.SharedDependencies.HermesController;
using System;

namespace BusinessLogic.Services;

public class HermesSdkControllerPooledObjectPolicy : IPooledObjectPolicy<IHermesSDKController>
{
    private readonly Func<IHermesSDKController> _factory;

    public HermesSdkControllerPooledObjectPolicy(Func<IHermesSDKController> factory)
    {
        _factory = factory;
    }

    public IHermesSDKController Create()
    {
        return _factory();
    }

    public bool Return(IHermesSDKController obj)
    {
        // No per-instance reset is done before reuse.
        return true;
    }
}
