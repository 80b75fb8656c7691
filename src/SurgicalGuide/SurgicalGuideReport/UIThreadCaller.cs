/*
 * Runs a function synchronously on the application's dispatcher and returns its result, throwing
 * UserBreakException first if cancellation is pending.
 */
using System;
using System.Windows;
using DentalBaseDotNet;

namespace DentalHelperLib.SurgicalGuide.SurgicalGuideReport;

public class UIThreadCaller
{
    private AsyncAwaitHelper _asyncAwaitHelper;

    public UIThreadCaller(AsyncAwaitHelper asyncAwaitHelper)
    {
        _asyncAwaitHelper = asyncAwaitHelper;
    }

    public T CallInUIThread<T>(Func<T> f)
    {
        // A null helper does not match this pattern, so the call proceeds.
        if (_asyncAwaitHelper is { CancellationPending: true })
        {
            throw new UserBreakException();
        }

        return Application.Current.Dispatcher.Invoke(f);
    }
}
