using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Holds the current state (i.e. animations) of the GUI and
/// automatically updates the icon images.
/// </summary>
class GuiState
{
    #region Variables declaration go here.
    /// <summary>
    /// Number of frames in the working animation; m_WorkingAnimationIcons must hold at least this
    /// many, because the frame index wraps modulo this value.
    /// </summary>
    static int m_WorkingAnimationSteps = 8;

    ToolStripStatusLabel m_StatusLabel;
    ToolStripProgressBar m_StatusProgressBar;
    int m_WorkingAnimationValue;
    bool m_IsWorking;

    /// <summary>
    /// We need it to manage icons and last seen position.
    /// </summary>
    Form m_MainForm;

    /// <summary>
    /// Icon related to our application in the status bar.
    /// </summary>
    NotifyIcon m_NotifyIcon;

    /// <summary>
    /// Icons for normal state, connection errors and pending checkins.
    /// </summary>
    Icon m_NormalIcon;
    Icon m_DirtyIcon;
    Icon m_PendingCheckinIcon;

    /// <summary>
    /// And of course icons for the "working" animation.
    /// </summary>
    Icon[] m_WorkingAnimationIcons;

    /// <summary>
    /// Describe network connection status. If null or false - works online,
    /// if true - the connection is broken.
    /// </summary>
    bool? m_ConnectionError;

    /// <summary>
    /// Indicates whether the main form is maximized or not.
    /// </summary>
    bool m_IsMainFormMaximized = false;

    /// <summary>
    /// We need them to quickly recover after minimize if
    /// window size/location have been changed via hotkeys.
    /// Otherwise this information will be lost
    /// (which is controlled only by Size/SizeChanged events).
    /// </summary>
    Point m_LastSeenNonMinimizedPosition = Point.Empty;
    Size m_LastSeenNonMinimizedSize = Size.Empty;

    /// <summary>
    /// Length of the pending-checkin blink cycle in updates. The pending icon shows for counter
    /// values 6 to 9 and the normal icon for 0 to 5, so 4 of every 10 updates.
    /// </summary>
    static int m_PendingCheckinsSteps = 10;
    int m_PendingCheckinsValue;
    RequestTimeWindow m_TimeWindow;
    #endregion

    /// <summary>
    /// Takes the parts whose state it shows and follows the main form's size and place.
    /// </summary>
    public GuiState(Form mainForm, NotifyIcon notifyIcon, ToolStripStatusLabel statusLabel,
        ToolStripProgressBar statusProgressBar, RequestTimeWindow timeWindow, Icon normalIcon,
        Icon dirtyIcon, Icon pendingCheckinIcon, Icon[] workingAnimationIcons)
    {
        m_MainForm = mainForm;
        m_NotifyIcon = notifyIcon;
        m_StatusLabel = statusLabel;
        m_StatusProgressBar = statusProgressBar;
        m_TimeWindow = timeWindow;
        m_NormalIcon = normalIcon;
        m_DirtyIcon = dirtyIcon;
        m_PendingCheckinIcon = pendingCheckinIcon;
        m_WorkingAnimationIcons = workingAnimationIcons;

        m_MainForm.SizeChanged += new EventHandler(onMainFormSizeChanged);
        m_MainForm.LocationChanged += new EventHandler(onMainFormLocationChanged);
    }

    public void Init()
    {
        m_StatusLabel.Text = "Ready";
        m_StatusProgressBar.Visible = false;
        m_StatusProgressBar.Style = ProgressBarStyle.Marquee;
    }

    public void SetStatus(string statusText, bool working, bool? connectionError)
    {
        m_StatusLabel.Text = statusText;
        m_StatusProgressBar.Visible = working;
        m_ConnectionError = connectionError;

        // Reset to initial position before animation.
        if (!m_IsWorking && working)
        {
            // Reset only on the change from idle to working, so repeated SetStatus calls during
            // work do not restart the animation.
            m_WorkingAnimationValue = 0;
        }
        m_IsWorking = working;
        
        updateIcons();
    }

    public void TimerTick()
    {
        if (m_IsWorking)
        {
            m_WorkingAnimationValue++;
            // Wraps the frame index within 0..7, e.g. 7 becomes 8 and then 0.
            m_WorkingAnimationValue %= m_WorkingAnimationSteps;
        }

        // Icons are refreshed even when idle, so the pending-checkin blink keeps advancing on each
        // tick.
        updateIcons();
    }

    public bool MainFormVisibility
    {
        get
        {
            return m_MainForm.Visible;
        }
        set
        {
            if (value != MainFormVisibility)
            {
                if (!value)
                {
                    m_MainForm.Visible = false;
                }
                else
                {
                    m_MainForm.Visible = true;
                    // A minimized form was hidden by onMainFormSizeChanged, so it is restored to
                    // the maximized or normal state recorded before minimizing.
                    if (m_MainForm.WindowState == FormWindowState.Minimized)
                    {
                        FormWindowState state;
                        if (m_IsMainFormMaximized)
                        {
                            state = FormWindowState.Maximized;
                        }
                        else
                        {
                            state = FormWindowState.Normal;
                        }
                        m_MainForm.WindowState = state;
                    }
                    // Brings the shown window to the foreground.
                    m_MainForm.Activate();
                }
            }
        }
    }

    public Point MainFormLastSeenPosition
    {
        get { return m_LastSeenNonMinimizedPosition; }
    }

    public Size MainFormLastSeenSize
    {
        get { return m_LastSeenNonMinimizedSize; }
    }

    public bool MainFormLastSeenMaximized
    {
        get { return m_IsMainFormMaximized; }
    }

    public bool IsConnectionBroken
    {
        get
        {
            if (m_ConnectionError != null && m_ConnectionError == true)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
    #region Put some pictures on my icon!

    /// <summary>
    /// A connection error overrides both the blink and the animation; null counts as online.
    /// </summary>
    void updateIcons()
    {
        // Check connection first.
        if (m_ConnectionError == null || m_ConnectionError != null && !m_ConnectionError.Value)
        {
            // Pending checkins window is more important than animation.
            if (m_TimeWindow.IsActive)
            {
                // The counter advances on every icon update, including those from SetStatus, not
                // only on timer ticks.
                m_PendingCheckinsValue++;
                m_PendingCheckinsValue %= m_PendingCheckinsSteps;

                if (m_PendingCheckinsValue > (m_PendingCheckinsSteps / 2))
                {
                    m_MainForm.Icon = m_PendingCheckinIcon;
                }
                else
                {
                    m_MainForm.Icon = m_NormalIcon;
                }
            }
            else
            {
                // Resetting here makes the next pending window start its blink on the normal icon.
                m_PendingCheckinsValue = 0;
                
                if (m_IsWorking)
                {
                    m_MainForm.Icon = m_WorkingAnimationIcons[m_WorkingAnimationValue];
                }
                else
                {
                    m_MainForm.Icon = m_NormalIcon;
                }
            }
        }
        else
        {
            m_MainForm.Icon = m_DirtyIcon;
        }
        // The tray icon always mirrors whatever the form icon was set to.
        m_NotifyIcon.Icon = m_MainForm.Icon;
    }
    #endregion

    void onMainFormSizeChanged(object sender, EventArgs e)
    {
        switch (m_MainForm.WindowState)
        {
            case FormWindowState.Normal:
                // The maximized flag is cleared only in Normal state, so minimizing keeps the
                // value from before.
                m_IsMainFormMaximized = false;
                m_LastSeenNonMinimizedSize = new Size(m_MainForm.Width, m_MainForm.Height);
                break;
            case FormWindowState.Minimized:
                // Minimizing hides the window, leaving only the tray icon.
                MainFormVisibility = false;
                break;
            case FormWindowState.Maximized:
                m_IsMainFormMaximized = true;
                break;
        }
    }

    void onMainFormLocationChanged(object sender, EventArgs e)
    {
        // Moves while minimized or maximized are ignored, so the saved position stays the
        // restorable normal one.
        if (m_MainForm.WindowState == FormWindowState.Normal)
        {
            m_LastSeenNonMinimizedPosition = new Point(m_MainForm.Left, m_MainForm.Top);
        }
    }
}
