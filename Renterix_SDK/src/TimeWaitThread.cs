/*
 * Lets a thread wait up to a set number of milliseconds; _Exit signals the event to end the wait
 * early.
 */
using System.Threading;

internal class TimeWaitThread {

    internal TimeWaitThread(int timeoutms)
    {
        _timeoutms = timeoutms;
        _timeExpired = new AutoResetEvent(false);
    }

    internal void _EntryPoint()
    {
        // Reset clears any earlier signal, so an _Exit made before this point does not end the
        // wait.
        _timeExpired.Reset();
        _timeExpired.WaitOne(_timeoutms);
    }

    internal void _Exit()
    {
        _timeExpired.Set();
    }

    AutoResetEvent _timeExpired;
    int _timeoutms;
}
