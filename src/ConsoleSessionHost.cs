using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace AI_BUDDY;

// Hosts one AI console session: the tab's child window. Two phases. Capturing:
// the console window does not exist until the launched host process has
// started, so a timer re-searches until it appears, then embeds it. Docked:
// after a short delay the console window is fitted to the tab and given focus.
internal sealed class ConsoleSessionHost : Panel
{
    /// <summary>
    /// The capture timer ticks every 50 ms, so 200 attempts at this interval give the roughly ten
    /// seconds of searching.
    /// </summary>
    private const int CaptureIntervalMs = 50;
    private const int MaxCaptureAttempts = 200;   // ~10 seconds, then give up

    private readonly ConsoleLaunch _launch;
    private readonly Label _statusLabel;
    private readonly Timer _captureTimer = new Timer();
    private readonly Timer _guestWatchTimer = new Timer();
    private readonly Timer _fitTimer = new Timer();
    private readonly Timer _dockTimer = new Timer();
    private const int DockDelayMs = 5000;
    private int _captureAttempts;
    /// <summary>
    /// This holds the console's placement from before embedding. ReleaseToDesktop hands it back so
    /// the window can return to where it was.
    /// </summary>
    private GuestPlacement _original;
    private bool _released;
    /// <summary>
    /// This guards SessionClosed so it is raised at most once, even when the host exit, the guest
    /// watch and Dispose all try to close the session.
    /// </summary>
    private bool _closedRaised;
    private bool _docked; // true once the console window lives on the tab

    public event Action<ConsoleSessionHost> SessionClosed;

    public ConsoleSessionHost(ConsoleLaunch launch, TabPage tabPage)
    {
        _launch = launch;
        TabPage = tabPage;
        Dock = DockStyle.Fill;
        // No border: the console window fills the panel exactly, and any
        // frame width here would shrink its client area.
        BackColor = System.Drawing.Color.Black;
        ForeColor = System.Drawing.Color.White;
        Name = "consoleSessionHost";
        TabStop = true;
        SetStyle(ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);

        _statusLabel = new Label
        {
            Name = "lblCaptureStatus",
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            ForeColor = System.Drawing.Color.White,
            BackColor = System.Drawing.Color.Black,
            Font = UiStyle.Text,
            Text = "Starting " + launch.Provider.DisplayName + "...",
        };
        Controls.Add(_statusLabel);

        _captureTimer.Interval = CaptureIntervalMs;
        _captureTimer.Tick += captureTimer_Tick;
        _guestWatchTimer.Interval = 500;
        _guestWatchTimer.Tick += guestWatchTimer_Tick;
        _fitTimer.Interval = 80;
        _fitTimer.Tick += fitTimer_Tick;
        _dockTimer.Interval = DockDelayMs;
        _dockTimer.Tick += dockTimer_Tick;

        // The host process exiting is watched so that a lost console closes
        // its tab.
        try
        {
            launch.HostProcess.EnableRaisingEvents = true;
            launch.HostProcess.Exited += hostProcess_Exited;
        }
        catch
        {
            // Can't watch the host; the guest watch timer covers losses.
        }
    }

    public TabPage TabPage { get; }
    public string FolderPath => _launch.FolderPath;
    public IAiProvider Provider => _launch.Provider;
    public int SessionId => _launch.SessionId;

    // Asked whether this session's tab is the one the form is showing — AI
    // tabs share a TabControl with regular tabs, so the session can't tell for
    // itself. When unset, the parent tab control's selection decides.
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<bool> IsShownCheck { get; set; }
    public string TabLabel => _launch.TabLabel;

    // Sends a line of text to the guest console, optionally followed by \r
    // (after a short pause so the prompt has caught up).
    public bool SendText(string text, bool pressEnter)
    {
        // A zero handle means capture hasn't finished or the session was released. A dead window
        // also returns false so callers can tell the text wasn't delivered.
        if (GuestHandle == IntPtr.Zero || !GuestWindow.IsAlive(GuestHandle))
        {
            return false;
        }
        if (!ConsoleIO.TypeText(GuestHandle, text))
        {
            return false;
        }
        if (!pressEnter)
        {
            return true;
        }
        // The timer is a Windows Forms timer, so the Enter press runs on the UI thread. It
        // re-checks the handle because the session may have been released during the 600 ms wait.
        var enterTimer = new Timer { Interval = 600 };
        enterTimer.Tick += (_, _) =>
        {
            enterTimer.Stop();
            enterTimer.Dispose();
            if (GuestHandle != IntPtr.Zero)
            {
                ConsoleIO.PressEnter(GuestHandle);
            }
        };
        enterTimer.Start();
        return true;
    }

    // Reads back the text the console is currently showing. Returns null when
    // there's no live console behind this session (still capturing, or
    // already gone).
    public string ReadScreen()
    {
        if (GuestHandle == IntPtr.Zero || !GuestWindow.IsAlive(GuestHandle))
        {
            return null;
        }
        return ConsoleIO.ReadVisibleText(GuestHandle);
    }

    public nint GuestHandle { get; private set; }

    public bool IsAlive
    {
        get
        {
            try
            {
                return !_launch.HostProcess.HasExited;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public void BeginCapture()
    {
        if (IsHandleCreated)
        {
            _captureTimer.Start();
        }
        else
        {
            // Timer ticks need a window handle to run on, so the search is held back until the
            // panel's handle exists.
            HandleCreated += (_, _) => _captureTimer.Start();
        }
    }

    // Makes the console grid line up with the tab panel once docked (see
    // GuestWindow.FitConsoleGrid).
    public void FitToHost()
    {
        // Before docking, the console is still settling after being embedded, so resizes arriving
        // in that window are ignored. dockTimer_Tick does the first fit.
        if (!_docked) return;
        if (GuestHandle == IntPtr.Zero)
        {
            return;
        }
        if (!GuestWindow.TryGetClientPixels(Handle, out var paneWidth, out var paneHeight))
        {
            return;
        }
        GuestWindow.FitConsoleGrid(GuestHandle, 0, 0, paneWidth, paneHeight);

        // Fit once more shortly after, so the grid matches the window once
        // the resize has settled. Debounced.
        _fitTimer.Stop();
        _fitTimer.Start();
    }

    private void dockTimer_Tick(object sender, EventArgs eventArgs)
    {
        _dockTimer.Stop();
        // A session that was released or closed during the 5-second delay must not be docked or
        // focused.
        if (_released || GuestHandle == IntPtr.Zero) return;
        _docked = true;
        FitToHost();
        // When no IsShownCheck is set, the panel only counts as shown if its tab is the selected
        // tab of the parent TabControl. This is the same test Attach uses.
        if (IsShownCheck?.Invoke() ?? (TabPage.Parent is TabControl tabControlParent && tabControlParent.SelectedTab == TabPage))
        {
            FocusGuest();
        }
    }

    private void fitTimer_Tick(object sender, EventArgs eventArgs)
    {
        _fitTimer.Stop();
        if (GuestHandle == IntPtr.Zero)
        {
            return;
        }
        if (!GuestWindow.TryGetClientPixels(Handle, out var paneWidth, out var paneHeight))
        {
            return;
        }
        GuestWindow.FitConsoleGrid(GuestHandle, 0, 0, paneWidth, paneHeight);
    }

    // Shows or hides the guest window. On reveal the window is refit and
    // given focus again.
    public void SetGuestVisible(bool visible)
    {
        if (GuestHandle == IntPtr.Zero) return;
        GuestWindow.SetVisible(GuestHandle, visible);
        if (visible)
        {
            FitToHost();
            FocusGuest();
        }
    }

    // Hands a key to the console window as a virtual-key press.
    public bool ForwardKey(Keys keyData)
    {
        if (GuestHandle == IntPtr.Zero || !GuestWindow.IsAlive(GuestHandle))
        {
            return false;
        }
        // Modifier bits are stripped, so only the base virtual-key code is sent. For example,
        // Ctrl+C arrives as the code for C alone.
        var keyCode = keyData & Keys.KeyCode;
        if (keyCode == Keys.None)
        {
            return false;
        }
        return ConsoleIO.PressVirtualKey(GuestHandle, (ushort)keyCode);
    }

    // Gives this panel keyboard focus while the guest console is alive.
    public void FocusGuest()
    {
        if (GuestHandle == IntPtr.Zero)
        {
            return;
        }
        if (!GuestWindow.IsAlive(GuestHandle))
        {
            return;
        }
        Focus();
    }

    // Called as the pointer enters the control. Activates the form if needed
    // and takes keyboard focus unless this control already holds it.
    public void RegainFocusFromPointer()
    {
        if (IsDisposed || GuestHandle == IntPtr.Zero)
        {
            return;
        }
        if (!GuestWindow.IsAlive(GuestHandle))
        {
            return;
        }
        // A hidden tab must not pull focus just because the pointer crossed its area.
        if (IsShownCheck != null && !IsShownCheck())
        {
            return;
        }

        Form form = FindForm();
        if (form is null || form.WindowState == FormWindowState.Minimized)
        {
            return;
        }

        // A form in the background is activated first.
        if (!form.ContainsFocus)
        {
            form.Activate();
        }

        if (!ContainsFocus)
        {
            FocusGuest();
        }
    }

    protected override void OnMouseEnter(EventArgs eventArgs)
    {
        base.OnMouseEnter(eventArgs);
        RegainFocusFromPointer();
    }

    // Mouse activation over the guest takes focus; left clicks on the guest,
    // reported through WM_PARENTNOTIFY, are passed on to the console.
    protected override void WndProc(ref Message message)
    {
        const int wmMouseActivate = 0x0021;
        const int wmParentNotify = 0x0210;
        const int wmLButtonDown = 0x0201;
        const int maActivate = 1;

        // Returning MA_ACTIVATE directly activates the window without letting the default handling
        // run. Focus is then set again after the message has finished, through BeginInvoke, so
        // later focus changes during activation don't win.
        if (message.Msg == wmMouseActivate && GuestHandle != IntPtr.Zero
            && GuestWindow.IsAlive(GuestHandle))
        {
            RegainFocusFromPointer();
            message.Result = (IntPtr)maActivate;
            BeginInvoke(() => FocusGuest());
            return;
        }

        if (message.Msg == wmParentNotify && GuestHandle != IntPtr.Zero)
        {
            // The low word of WParam carries the child's mouse message. LParam holds the click
            // position as two signed 16-bit coordinates, which is why each half is cast to short
            // to keep negative values.
            if ((message.WParam.ToInt32() & 0xFFFF) == wmLButtonDown)
            {
                int packed = message.LParam.ToInt32();
                int pixelX = (short)(packed & 0xFFFF);
                int pixelY = (short)((packed >> 16) & 0xFFFF);
                ConsoleIO.ClickPixel(GuestHandle, pixelX, pixelY);
            }
        }

        base.WndProc(ref message);
    }

    public void ReleaseToDesktop()
    {
        // All timers are stopped even when the session is already released, so repeated calls
        // leave nothing running.
        _captureTimer.Stop();
        _guestWatchTimer.Stop();
        _fitTimer.Stop();
        _dockTimer.Stop();
        if (_released)
        {
            return;
        }

        _released = true;
        if (GuestHandle != IntPtr.Zero)
        {
            ConsoleKeyHook.Forget(GuestHandle);
            GuestMouseHook.Forget(GuestHandle);
            GuestWindow.ReleaseToDesktop(_original);
        }

        GuestHandle = IntPtr.Zero;
    }

    // Takes the guest off this tab and closes it together with its host
    // process.
    public void CloseCapturedSession()
    {
        _captureTimer.Stop();
        _guestWatchTimer.Stop();
        _fitTimer.Stop();
        _dockTimer.Stop();
        if (_released)
        {
            return;
        }

        _released = true;
        // The handle is copied before the property is cleared, because the close below still needs
        // it.
        var guest = GuestHandle;
        ConsoleKeyHook.Forget(guest);
        GuestMouseHook.Forget(guest);
        GuestHandle = IntPtr.Zero;
        GuestWindow.CloseAndKill(guest, _launch.HostProcess);
        GuestWindow.DeleteConsoleTitleProperties(_launch.TitleToken);
    }

    protected override void OnResize(EventArgs eventArgs)
    {
        base.OnResize(eventArgs);
        FitToHost();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _captureTimer.Stop();
            _guestWatchTimer.Stop();
            _fitTimer.Stop();
            _dockTimer.Stop();
            // If the panel is disposed while the console is still attached, the console is closed
            // too rather than left orphaned.
            if (!_released)
            {
                CloseCapturedSession();
            }
            _captureTimer.Dispose();
            _guestWatchTimer.Dispose();
            _fitTimer.Dispose();
            _dockTimer.Dispose();
        }

        base.Dispose(disposing);
    }

    private void captureTimer_Tick(object sender, EventArgs eventArgs)
    {
        var handle = GuestWindow.FindConsole(_launch.HostProcess, _launch.TitleToken);
        if (handle != IntPtr.Zero)
        {
            _captureTimer.Stop();
            Attach(handle);
            return;
        }

        _captureAttempts++;
        // Each failed search counts as one attempt. On the 200th miss the search stops and the
        // label explains why.
        if (_captureAttempts < MaxCaptureAttempts)
        {
            return;
        }

        _captureTimer.Stop();
        _statusLabel.Text = "Could not capture the " + _launch.Provider.DisplayName + " window. "
            + "It may be open on the desktop.";
    }

    private void Attach(IntPtr guestHandle)
    {
        // TryEmbed needs this panel's handle to act as the console's new parent.
        if (!IsHandleCreated)
        {
            return;
        }

        // The font is set before embedding and again afterwards through ApplyCapturedFont.
        GuestWindow.SetConsolePointFont(guestHandle, _launch.FontPoints);

        if (!GuestWindow.TryEmbed(guestHandle, Handle, out _original))
        {
            _statusLabel.Text = "Could not attach the " + _launch.Provider.DisplayName + " window to this tab.";
            return;
        }

        GuestHandle = guestHandle;
        ConsoleKeyHook.Watch(guestHandle);
        GuestMouseHook.Watch(guestHandle);
        _statusLabel.Visible = false;
        ApplyCapturedFont();
        _guestWatchTimer.Start();

        // A pending prompt is typed once the guest has had time to start.
        if (!string.IsNullOrWhiteSpace(_launch.PendingPrompt))
        {
            StartPendingPromptTimer();
        }

        // A tab that isn't shown has its console hidden, so the console can't appear over
        // whichever tab is currently selected.
        if (!(IsShownCheck?.Invoke() ?? (TabPage.Parent is TabControl tabControlParent && tabControlParent.SelectedTab == TabPage)))
        {
            GuestWindow.SetVisible(guestHandle, false);
        }

        _dockTimer.Stop();
        _dockTimer.Start();
    }

    private void StartPendingPromptTimer()
    {
        // The prompt waits 8 seconds so the assistant is ready to read input. SendText re-checks
        // that the console is still alive before typing.
        var promptTimer = new Timer { Interval = 8000 };
        promptTimer.Tick += (_, _) =>
        {
            promptTimer.Stop();
            promptTimer.Dispose();
            SendText(_launch.PendingPrompt, true);
        };
        promptTimer.Start();
    }

    private void guestWatchTimer_Tick(object sender, EventArgs eventArgs)
    {
        if (GuestHandle == IntPtr.Zero)
        {
            return;
        }

        if (!GuestWindow.IsAlive(GuestHandle))
        {
            BeginClose();
            return;
        }
    }

    protected override void OnGotFocus(EventArgs eventArgs)
    {
        base.OnGotFocus(eventArgs);
        FocusGuest();
    }

    // Clicks into the tab take the keyboard; left clicks are also passed on
    // to the console.
    protected override void OnMouseDown(MouseEventArgs eventArgs)
    {
        base.OnMouseDown(eventArgs);
        FocusGuest();
        if (eventArgs.Button != MouseButtons.Left || GuestHandle == IntPtr.Zero)
        {
            return;
        }
        // Mouse coordinates are already device pixels, the units the console's client area uses.
        ConsoleIO.ClickPixel(GuestHandle, eventArgs.X, eventArgs.Y);
    }

    private void ApplyCapturedFont()
    {
        if (GuestHandle == IntPtr.Zero)
        {
            return;
        }
        GuestWindow.SetConsolePointFont(GuestHandle, _launch.FontPoints);
    }

    // The host exiting closes the tab once the console window is gone,
    // unless a capture is still under way.
    private void hostProcess_Exited(object sender, EventArgs eventArgs)
    {
        // The host can exit while the console window lives on, and in that case the tab stays
        // open. The watch timer closes it later when the window dies.
        if (GuestWindow.IsAlive(GuestHandle))
        {
            return;
        }
        // While the search is still running, an early host exit does not close the tab. The
        // capture timeout reports the failure instead.
        if (_captureTimer.Enabled)
        {
            return;
        }

        BeginClose();
    }

    private void BeginClose()
    {
        if (_closedRaised)
        {
            return;
        }

        if (IsDisposed)
        {
            RaiseClosed();
            return;
        }

        try
        {
            // Process.Exited can fire on a worker thread, so the close is moved onto the UI thread
            // before control state is touched.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(BeginClose));
                return;
            }
        }
        catch (Exception)
        {
            // BeginInvoke can throw when the handle is already gone. SessionClosed is still raised
            // so the tab gets removed.
            RaiseClosed();
            return;
        }

        _captureTimer.Stop();
        ConsoleKeyHook.Forget(GuestHandle);
        GuestMouseHook.Forget(GuestHandle);
        GuestHandle = IntPtr.Zero;
        RaiseClosed();
    }

    private void RaiseClosed()
    {
        if (_closedRaised)
        {
            return;
        }

        _closedRaised = true;
        SessionClosed?.Invoke(this);
    }
}
