// Stand-in for Unity.Jobs.JobHandle: the scheduled work runs on the calling thread when Complete() is called.
using System;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Unity.Networking.Transport")]

namespace Unity.Jobs
{
    public struct JobHandle
    {
        readonly Action _work;

        internal JobHandle(Action work) { _work = work; }

        public void Complete() => _work?.Invoke();
    }
}
