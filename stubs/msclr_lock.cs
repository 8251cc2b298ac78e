// Stand-in for msclr's lock (the C++/CLI scoped lock): Monitor.Enter on construction,
// Monitor.Exit on Dispose.
using System;
using System.Threading;

namespace msclr
{
    internal sealed class @lock : IDisposable
    {
        private object _obj;

        internal @lock(object obj)
        {
            _obj = obj;
            Monitor.Enter(_obj);
        }

        public void Dispose()
        {
            Monitor.Exit(_obj);
        }
    }
}
