// Stand-in for UnityEngine.AsyncOperation: done once, its completed event raised on the main thread.
using System;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> m_Completed;

        internal bool isDone { get; private set; }

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone) value(this);
                else m_Completed += value;
            }
            remove => m_Completed -= value;
        }

        /// <summary>Marks the operation done and raises completed; call it on the main thread.</summary>
        internal void Finish()
        {
            if (isDone) return;
            isDone = true;
            var c = m_Completed;
            m_Completed = null;
            c?.Invoke(this);
        }
    }
}
