/*
 * Keeps a window open that starts or restarts with each added request and closes one period after
 * the last, announcing both through its events; IsActive reports whether it is open.
 */
using System;
using System.Timers;

class RequestTimeWindow
{
    public event EventHandler NewRequestAdded;
    public event EventHandler TimeWindowExpired;

    System.Timers.Timer m_RequestTimer;

    public RequestTimeWindow()
    {
        // Default period is a minute.
        m_RequestTimer = new System.Timers.Timer(1000 * 60);
        m_RequestTimer.AutoReset = true;
        m_RequestTimer.Enabled = false;
        m_RequestTimer.Elapsed += new ElapsedEventHandler(onElapsed);
    }

    public int Period
    {
        // Integer division drops any partial minute, so an interval of 90000 ms reads back as 1.
        get { return (int)m_RequestTimer.Interval / 60 / 1000; }
        set
        {
            bool prevValue = m_RequestTimer.Enabled;
            m_RequestTimer.Enabled = false;

            int interval = value * 60 * 1000;
            // Zero or negative minutes become a one-second interval.
            interval = interval < 1000 ? 1000 : interval;
            m_RequestTimer.Interval = interval;

            m_RequestTimer.Enabled = prevValue;
        }
    }

    public bool IsActive
    {
        get { return m_RequestTimer.Enabled; }
    }

    protected void OnNewRequestAdded(object sender, EventArgs e)
    {
        EventHandler handler = NewRequestAdded;
        if (handler != null)
            handler(sender, e);
    }

    protected void OnTimeWindowExpired(object sender, EventArgs e)
    {
        EventHandler handler = TimeWindowExpired;
        if (handler != null)
            handler(sender, e);
    }

    public void AddRequest()
    {
        if (m_RequestTimer.Enabled)
        {
            // Toggling off and on restarts the countdown at a full period, so each request extends
            // the window.
            m_RequestTimer.Enabled = false;
            m_RequestTimer.Enabled = true;
        }
        else
        {
            m_RequestTimer.Enabled = true;
        }
        OnNewRequestAdded(this, EventArgs.Empty);
    }

    public void CancelAllRequests()
    {
        m_RequestTimer.Enabled = false;
    }

    private void onElapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        // Handlers still see IsActive as true; disabling afterwards stops AutoReset from firing
        // again.
        OnTimeWindowExpired(this, EventArgs.Empty);
        CancelAllRequests();
    }
}
