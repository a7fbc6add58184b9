/*
 * Watches global keyboard and mouse input for the configured talk button and raises press and
 * release events; during a capture it offers the next chord as a new binding instead. Start
 * creates one background thread. That thread registers a hidden window, session and audio-device
 * notifications and the two low-level hooks, then pumps messages until Dispose posts WM_QUIT. Hook
 * and window callbacks only queue work on a channel. A single worker drains it in order, updates
 * TriggerInputState or the capture fields under _gate, and raises events outside the lock.
 */
using System.Runtime.InteropServices;
using System.Threading.Channels;
using CytaNia.Core.Session;
using CytaNia.Core.Settings;
using CytaNia.Platform.Input;

namespace CytaNia.App.Services;

/// <summary>
/// Global talk-button input. Low-level keyboard and mouse hooks run on their own thread with a
/// hidden window that also owns the clipboard and hears lock, suspend and microphone changes.
/// Input is only observed, never swallowed, and events are raised off the hook thread, so a slow
/// handler cannot make Windows drop the hooks.
/// </summary>
public sealed class TriggerService : IDisposable
{
    /// <summary>
    /// WH_KEYBOARD_LL and WH_MOUSE_LL, low-level hooks that see input for the whole desktop.
    /// </summary>
    private const int KeyboardHook = 13;
    private const int MouseHook = 14;
    /// <summary>
    /// LLKHF_INJECTED, LLKHF_EXTENDED and LLMHF_INJECTED flag bits; injected input, such as
    /// keystrokes sent with SendInput, is skipped.
    /// </summary>
    private const uint KeyboardInjected = 0x10;
    private const uint KeyboardExtended = 0x01;
    private const uint MouseInjected = 0x01;
    private const int WmKeyDown = 0x0100;
    private const int WmSysKeyDown = 0x0104;
    private const int WmQuit = 0x0012;
    private const int WmMouseMove = 0x0200;
    private const int WmDeviceChange = 0x0219;
    private const int DeviceArrival = 0x8000;
    private const int DeviceRemoveComplete = 0x8004;
    private const int DeviceTypeInterface = 5;
    private const int ForwardMouseButtonCount = 5;
    /// <summary>
    /// SM_CMOUSEBUTTONS, the number of buttons reported for the mouse.
    /// </summary>
    private const int MouseButtonCountMetric = 43;
    /// <summary>
    /// Single-shot: the timer is not restarted when a key goes down; OnCaptureTimeout simply
    /// ignores it then.
    /// </summary>
    private const int CaptureTimeoutMs = 20_000;
    private const string WindowClassName = "CytaNia.TriggerWindow";

    /// <summary>DEVINTERFACE_AUDIO_CAPTURE: microphone endpoints, so a USB stick is not a device change.</summary>
    private static readonly Guid AudioCaptureInterface = new("2eef81be-33fa-4800-9670-1cd474972c3f");

    /// <summary>
    /// _gate guards _state, _enabled and every capture field. The hook thread itself never takes
    /// it, which is why Start can wait for that thread while holding it.
    /// </summary>
    private readonly object _gate = new();
    private readonly TriggerInputState _state = new();
    /// <summary>
    /// Every callback becomes an Action here; SingleReader matches the one worker loop started in
    /// the constructor, which keeps events in arrival order.
    /// </summary>
    private readonly Channel<Action> _events = Channel.CreateUnbounded<Action>(new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// _captureCombo keeps codes in first-press order for the chord; _captureHeld is the set of
    /// codes currently down, compared case-insensitively.
    /// </summary>
    private readonly List<string> _captureCombo = [];
    private readonly HashSet<string> _captureHeld = new(StringComparer.OrdinalIgnoreCase);
    private Thread? _hookThread;
    private uint _hookThreadId;
    private nint _window;
    private bool _enabled = true;
    private bool _capturing;
    private bool _captureHasMouse;
    /// <summary>
    /// Incremented at each capture start and end, so a timer from an earlier capture sees a
    /// different number and does nothing.
    /// </summary>
    private int _captureGeneration;
    private Timer? _captureTimer;
    private bool _disposed;

    // The delegates are kept in fields: native code holds pointers to them for the hooks' lifetime.
    private HookProc? _keyboardProc;
    private HookProc? _mouseProc;
    private WindowProc? _windowProc;

    public TriggerService()
    {
        // The worker runs until Dispose completes the writer; a throwing handler is logged, and
        // the loop moves on to the next item.
        _ = Task.Run(async () =>
        {
            await foreach (var work in _events.Reader.ReadAllAsync())
            {
                try { work(); }
                catch (Exception ex) { FileLog.Error("trigger event handler failed", ex); }
            }
        });
    }

    public event Action<long>? TriggerPressed;
    public event Action<long>? TriggerReleased;
    public event Action? InputDevicesChanged;
    public event Action<SystemLifecycleEvent>? SystemLifecycleChanged;
    public event Action<TriggerCaptureCandidate>? CaptureCandidateAvailable;
    public event Action<IReadOnlyCollection<string>>? CaptureProgressChanged;
    public event Action<TriggerCaptureCancelReason>? CaptureCanceled;
    public event Action<RawInputEvent>? InputObserved;

    /// <summary>The hook thread's window; 0 until <see cref="Start"/>. Clipboard writes use it as owner.</summary>
    public nint MessageWindowHandle => Volatile.Read(ref _window);

    /// <summary>True when the system reports at least five mouse buttons (back and forward).</summary>
    public static bool SystemHasForwardMouseButton()
        => NativeMethods.GetSystemMetrics(MouseButtonCountMetric) >= ForwardMouseButtonCount;

    /// <summary>
    /// Applies <paramref name="binding"/> and, on the first call, starts the hook thread; later
    /// calls only rebind. Returns once the window exists.
    /// </summary>
    public void Start(TriggerBinding binding)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _state.UpdateBinding(binding);
            if (_hookThread is not null) return;
            using var ready = new ManualResetEventSlim();
            _hookThread = new Thread(() => RunHookThread(ready)) { IsBackground = true, Name = "cd-trigger-hooks" };
            _hookThread.Start();
            // RunHookThread signals from a finally block, so a failed setup returns instead of
            // hanging, possibly with MessageWindowHandle still 0.
            ready.Wait();
        }
    }

    public void UpdateBinding(TriggerBinding binding)
    {
        lock (_gate) _state.UpdateBinding(binding);
    }

    /// <summary>While disabled no trigger edges are raised; capture and observation go on.</summary>
    public void SetEnabled(bool enabled)
    {
        lock (_gate)
        {
            if (_enabled == enabled) return;
            _enabled = enabled;
            // Reset runs only when the flag actually changes, so repeated calls with the same
            // value leave a held trigger untouched.
            _state.Reset();
        }
    }

    /// <summary>
    /// The next key or button chord, once released, is offered as a candidate instead of acting as
    /// a trigger. Escape cancels; 20 seconds with nothing pressed time out.
    /// </summary>
    public void BeginCaptureNextInput()
    {
        lock (_gate)
        {
            _capturing = true;
            _captureCombo.Clear();
            _captureHeld.Clear();
            _captureHasMouse = false;
            _state.Reset();
            // The timer keeps this generation; its callback is posted to the worker, so the
            // timeout is handled in order with input.
            var generation = ++_captureGeneration;
            _captureTimer?.Dispose();
            _captureTimer = new Timer(_ => Post(() => OnCaptureTimeout(generation)), null, CaptureTimeoutMs, Timeout.Infinite);
        }
    }

    /// <summary>Ends an active capture with <see cref="TriggerCaptureCancelReason.Cancelled"/>; does nothing otherwise.</summary>
    public void CancelCapture()
    {
        lock (_gate)
        {
            if (!_capturing) return;
            EndCapture();
        }
        // Raised after the lock is released, on the caller's thread rather than the worker.
        CaptureCanceled?.Invoke(TriggerCaptureCancelReason.Cancelled);
    }

    public void Dispose()
    {
        Thread? thread;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _captureTimer?.Dispose();
            thread = _hookThread;
        }
        if (thread is not null)
        {
            // WM_QUIT makes GetMessageW return 0, which ends the pump so the thread unhooks and
            // destroys its window; the join waits at most two seconds.
            PostThreadMessageW(_hookThreadId, WmQuit, 0, 0);
            thread.Join(TimeSpan.FromSeconds(2));
        }
        // Completing the writer ends the worker's ReadAllAsync loop once queued work is drained.
        _events.Writer.TryComplete();
    }

    private void RunHookThread(ManualResetEventSlim ready)
    {
        nint sessionWindow = 0, deviceNotification = 0, keyboardHook = 0, mouseHook = 0;
        try
        {
            _hookThreadId = GetCurrentThreadId();
            var module = GetModuleHandleW(null);
            _windowProc = OnWindowMessage;
            _keyboardProc = OnKeyboard;
            _mouseProc = OnMouse;
            var windowClass = new WindowClass
            {
                cbSize = (uint)Marshal.SizeOf<WindowClass>(),
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_windowProc),
                hInstance = module,
                lpszClassName = WindowClassName,
            };
            RegisterClassExW(ref windowClass);
            // A hidden top-level window, not a message-only one: only top-level windows receive the
            // power and device broadcasts.
            var window = NativeMethods.CreateWindowExW(0, WindowClassName, "CytaNia triggers", 0, 0, 0, 0, 0, 0, 0, module, 0);
            // Published before the notifications and hooks, so MessageWindowHandle is usable as
            // soon as Start returns.
            Volatile.Write(ref _window, window);
            // Registers this session's WTS session-change messages (lock, unlock, logon changes).
            // The window is remembered only if registration succeeded, so cleanup unregisters
            // exactly what was registered.
            if (window != 0 && WTSRegisterSessionNotification(window, 0)) sessionWindow = window;
            deviceNotification = RegisterAudioCaptureNotification(window);
            // Thread id 0 makes both hooks global; low-level hook callbacks arrive on this thread
            // through its message loop, so the pump below must keep running.
            keyboardHook = SetWindowsHookExW(KeyboardHook, _keyboardProc, module, 0);
            mouseHook = SetWindowsHookExW(MouseHook, _mouseProc, module, 0);
            FileLog.Info($"triggers started window={window != 0} keyboardHook={keyboardHook != 0} mouseHook={mouseHook != 0}");
        }
        catch (Exception ex)
        {
            FileLog.Error("trigger hooks failed to start", ex);
        }
        finally
        {
            ready.Set();
        }

        // GetMessageW returns 0 on WM_QUIT and -1 on error; the > 0 test ends the loop in both
        // cases.
        while (GetMessageW(out var message, 0, 0, 0) > 0)
        {
            TranslateMessage(ref message);
            DispatchMessageW(ref message);
        }

        // Teardown reverses setup; zeroing _window before DestroyWindow makes MessageWindowHandle
        // report 0 from then on.
        if (keyboardHook != 0) UnhookWindowsHookEx(keyboardHook);
        if (mouseHook != 0) UnhookWindowsHookEx(mouseHook);
        if (deviceNotification != 0) UnregisterDeviceNotification(deviceNotification);
        if (sessionWindow != 0) WTSUnRegisterSessionNotification(sessionWindow);
        var ownWindow = Interlocked.Exchange(ref _window, 0);
        if (ownWindow != 0) NativeMethods.DestroyWindow(ownWindow);
    }

    private static nint RegisterAudioCaptureNotification(nint window)
    {
        // With no window there is nothing to register, and a 0 result also means nothing to
        // unregister later.
        if (window == 0) return 0;
        var filter = new DeviceInterfaceFilter
        {
            dbcc_size = (uint)Marshal.SizeOf<DeviceInterfaceFilter>(),
            dbcc_devicetype = DeviceTypeInterface,
            dbcc_classguid = AudioCaptureInterface,
        };
        // Flags 0 sends notifications to a window handle; the filter limits them to the
        // audio-capture interface class.
        return RegisterDeviceNotificationW(window, ref filter, 0);
    }

    private nint OnKeyboard(int code, nint message, nint data)
    {
        // A negative code means the hook must pass the message on without processing it.
        if (code >= 0)
        {
            var key = Marshal.PtrToStructure<KeyboardHookData>(data);
            // Injected keys, and keys InputCodes returns no name for, are skipped; the extended
            // flag goes along with the virtual-key code.
            if ((key.flags & KeyboardInjected) == 0
                && InputCodes.FromVirtualKey(key.vkCode, (key.flags & KeyboardExtended) != 0) is { } name)
            {
                // WM_SYSKEYDOWN also counts as a press, so keys pressed with Alt held still
                // register; every other message, including both key-up forms, is a release.
                var isDown = message is WmKeyDown or WmSysKeyDown;
                // key.time is the event's millisecond tick stamp and becomes the timestamp on
                // TriggerPressed and TriggerReleased.
                var input = new RawInputEvent(name, isDown, false, key.time);
                Post(() => OnInput(input));
            }
        }
        return CallNextHookEx(0, code, message, data);
    }

    private nint OnMouse(int code, nint message, nint data)
    {
        // Mouse moves are filtered out before any struct is read or work is queued.
        if (code >= 0 && (int)message != WmMouseMove)
        {
            var mouse = Marshal.PtrToStructure<MouseHookData>(data);
            if ((mouse.flags & MouseInjected) == 0
                && InputCodes.FromMouseMessage((int)message, mouse.mouseData) is { } button)
            {
                var input = new RawInputEvent(button.Code, button.IsDown, true, mouse.time);
                Post(() => OnInput(input));
            }
        }
        return CallNextHookEx(0, code, message, data);
    }

    private nint OnWindowMessage(nint hwnd, uint message, nint wParam, nint lParam)
    {
        // Classification runs on the hook thread; the reset and the event are posted, so they run
        // on the worker after any input already queued.
        var lifecycle = SystemLifecycleMessage.Classify((int)message, wParam);
        if (lifecycle != SystemLifecycleEvent.None)
            Post(() =>
            {
                // Releases made on the lock screen never reach the hooks, so keys held then
                // (Ctrl and Alt of Ctrl+Alt+Del, Win of Win+L) must not stay pressed.
                lock (_gate) _state.Reset();
                SystemLifecycleChanged?.Invoke(lifecycle);
            });
        else if (message == WmDeviceChange && (long)wParam is DeviceArrival or DeviceRemoveComplete && IsAudioCapture(lParam))
            Post(() => InputDevicesChanged?.Invoke());
        // Every message, including the lifecycle and device ones, still goes on to DefWindowProcW.
        return DefWindowProcW(hwnd, message, wParam, lParam);
    }

    /// <summary>Other device broadcasts (volumes, ports) reach every top-level window and are ignored.</summary>
    private static bool IsAudioCapture(nint broadcast)
        => broadcast != 0
           && Marshal.ReadInt32(broadcast, 4) == DeviceTypeInterface
           && Marshal.PtrToStructure<Guid>(broadcast + 12) == AudioCaptureInterface;

    /// <summary>
    /// On an unbounded channel TryWrite fails only after the writer is completed, so posts made
    /// after Dispose are dropped.
    /// </summary>
    private void Post(Action work) => _events.Writer.TryWrite(work);

    /// <summary>Runs on the event worker, in input order.</summary>
    private void OnInput(RawInputEvent input)
    {
        Action? raise = null;
        lock (_gate)
        {
            // While capturing, input never reaches _state, so the talk button cannot fire during a
            // capture.
            if (_capturing)
            {
                raise = Capture(input);
            }
            else if (_enabled)
            {
                var edge = _state.Apply(input.Code, input.IsDown);
                if (edge == TriggerEdge.Pressed) raise = () => TriggerPressed?.Invoke(input.TimestampMs);
                else if (edge == TriggerEdge.Released) raise = () => TriggerReleased?.Invoke(input.TimestampMs);
            }
        }
        // Handlers run after the lock is released, so they cannot hold up other threads calling
        // Start, SetEnabled or the capture methods; InputObserved follows for every input in every
        // mode.
        raise?.Invoke();
        InputObserved?.Invoke(input);
    }

    /// <summary>
    /// Collects the chord while keys go down and offers it once everything pressed is released.
    /// Releases of inputs held before the capture began are ignored.
    /// </summary>
    private Action? Capture(RawInputEvent input)
    {
        if (input.IsDown)
        {
            // A repeated down for a key already held, such as keyboard auto-repeat, returns here
            // with no progress event.
            if (!_captureHeld.Add(input.Code)) return null;
            _captureHasMouse |= input.IsMouse;
            // Escape cancels even in the middle of a chord, discarding the keys already collected.
            if (input.Code == "Escape")
            {
                EndCapture();
                return () => CaptureCanceled?.Invoke(TriggerCaptureCancelReason.Cancelled);
            }
            if (!_captureCombo.Contains(input.Code, StringComparer.OrdinalIgnoreCase)) _captureCombo.Add(input.Code);
            var progress = _captureCombo.ToArray();
            return () => CaptureProgressChanged?.Invoke(progress);
        }

        // Example: down A, down B, up B leaves {A} and returns null; up A empties the set, and the
        // chord A+B is offered in press order.
        if (!_captureHeld.Remove(input.Code) || _captureHeld.Count > 0) return null;
        var combo = string.Join('+', _captureCombo);
        // An unparseable chord (two ordinary keys) stays as pressed and is rated Reserved.
        var code = TriggerCode.Canonicalize(combo, combo);
        var isMouse = _captureHasMouse;
        // Forbidden codes are downgraded to Reserved rather than dropped; otherwise any chord with
        // a mouse button is rated Mouse, and a keyboard-only chord needs confirmation.
        var safety = TriggerCode.ClassifySafety(code) == TriggerSafety.Forbidden ? TriggerSafety.Reserved
            : isMouse ? TriggerSafety.Mouse
            : TriggerSafety.ConfirmationRequired;
        // ConsentGiven is always false here; capture never grants consent itself.
        var candidate = new TriggerCaptureCandidate(new TriggerBinding
        {
            Code = code,
            Kind = isMouse ? TriggerKind.Mouse : TriggerKind.Keyboard,
            ConsentGiven = false,
        }, safety);
        // EndCapture runs only after the candidate is built, because it clears _captureCombo and
        // _captureHasMouse.
        EndCapture();
        return () => CaptureCandidateAvailable?.Invoke(candidate);
    }

    private void OnCaptureTimeout(int generation)
    {
        lock (_gate)
        {
            // Ignored when the capture has already ended, a newer capture has started, or anything
            // has been pressed; a half-made chord waits for its release instead of timing out.
            if (!_capturing || generation != _captureGeneration || _captureCombo.Count > 0) return;
            EndCapture();
        }
        CaptureCanceled?.Invoke(TriggerCaptureCancelReason.Timeout);
    }

    /// <summary>
    /// Every caller holds _gate. Besides clearing the capture data, it bumps the generation and
    /// resets _state, so input held during the capture produces no trigger edge afterwards.
    /// </summary>
    private void EndCapture()
    {
        _capturing = false;
        _captureGeneration++;
        _captureTimer?.Dispose();
        _captureTimer = null;
        _captureCombo.Clear();
        _captureHeld.Clear();
        _captureHasMouse = false;
        _state.Reset();
    }

    private delegate nint HookProc(int code, nint message, nint data);

    private delegate nint WindowProc(nint hwnd, uint message, nint wParam, nint lParam);

    /// <summary>
    /// Field order and sizes mirror KBDLLHOOKSTRUCT and must stay as they are for PtrToStructure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardHookData
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public nint dwExtraInfo;
    }

    /// <summary>
    /// Mirrors MSLLHOOKSTRUCT; mouseData is passed with the message to InputCodes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MouseHookData
    {
        public int x;
        public int y;
        public uint mouseData;
        public uint flags;
        public uint time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Message
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int x;
        public int y;
        public uint lPrivate;
    }

    /// <summary>
    /// WNDCLASSEXW; cbSize must be set from this layout, as RunHookThread does.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WindowClass
    {
        public uint cbSize;
        public uint style;
        public nint lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    /// <summary>
    /// DEV_BROADCAST_DEVICEINTERFACE_W with a one-character name; its class GUID sits at offset 12,
    /// the offset IsAudioCapture reads from incoming broadcasts.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DeviceInterfaceFilter
    {
        public uint dbcc_size;
        public uint dbcc_devicetype;
        public uint dbcc_reserved;
        public Guid dbcc_classguid;
        public char dbcc_name;
    }

    /// <summary>
    /// The callback delegate is marshalled as a function pointer that stays valid only while the
    /// delegate is reachable.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
    private static extern nint SetWindowsHookExW(int hookType, HookProc callback, nint module, uint threadId);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern int GetMessageW(out Message message, nint hwnd, uint filterMin, uint filterMax);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool TranslateMessage(ref Message message);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern nint DispatchMessageW(ref Message message);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PostThreadMessageW(uint threadId, int message, nint wParam, nint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    private static extern ushort RegisterClassExW(ref WindowClass windowClass);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern nint DefWindowProcW(nint hwnd, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
    private static extern nint RegisterDeviceNotificationW(nint recipient, ref DeviceInterfaceFilter filter, uint flags);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnregisterDeviceNotification(nint notification);

    [DllImport("wtsapi32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool WTSRegisterSessionNotification(nint hwnd, uint flags);

    [DllImport("wtsapi32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool WTSUnRegisterSessionNotification(nint hwnd);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern nint GetModuleHandleW(string? moduleName);

    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern uint GetCurrentThreadId();
}
