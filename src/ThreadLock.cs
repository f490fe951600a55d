/*
 * Holds a Monitor lock on an object from construction until Dispose, so a using block scopes a
 * critical section.
 */
using System;
using System.Threading;

class ThreadLock : IDisposable
{
    object m_pObject;

    public ThreadLock(object pObject)
    {
        m_pObject = pObject;
        // Blocks until this thread acquires the lock.
        Monitor.Enter(m_pObject);
    }

    void Exit()
    {
        Monitor.Exit(m_pObject);
    }

    protected virtual void Dispose(bool bDisposing)
    {
        if (bDisposing)
            Exit();
    }

    #region IDisposable Impl
    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }
    #endregion
}
