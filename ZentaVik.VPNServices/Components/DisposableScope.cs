/*
 * Wraps a caller-supplied action so that each Dispose call, for example leaving a using block,
 * runs it.
 */
using System;

namespace ZentaVik.VPNServices.Components;

public sealed class DisposableScope : IDisposable
{
    private readonly Action _closeScopeAction;

    public DisposableScope(Action closeScopeAction)
    {
        _closeScopeAction = closeScopeAction;
    }

    public void Dispose()
    {
        _closeScopeAction();
    }
}
