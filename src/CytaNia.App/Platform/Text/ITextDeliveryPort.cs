using CytaNia.App.Services;

namespace CytaNia.Platform.Text;

/// <summary>
/// The Windows operations a delivery session needs. WindowsTextDeliveryPort is the real one;
/// tests can hand DeliveryService another.
/// </summary>
public interface ITextDeliveryPort
{
    bool IsTargetValid(FocusTarget target);

    bool IsBlockedByElevation(FocusTarget target);

    bool HasStableFocus(FocusTarget target);

    ClipboardWriteResult TrySetClipboardText(string text, bool preserveFormatsWhenLikely = true);

    bool TryPaste(FocusTarget target);

    bool TryErase(FocusTarget target, int characterCount);
}

/// <summary>The keys that make a target paste the clipboard.</summary>
public enum PasteGesture
{
    CtrlV,
    CtrlShiftV,
    ShiftInsert,
}

/// <summary>Why a clipboard write failed.</summary>
public enum ClipboardWriteFailure
{
    None,
    /// <summary>Another process kept the clipboard open through every retry.</summary>
    Busy,
    OutOfMemory,
    WindowsRefused,
}

/// <summary>Outcome of one clipboard write, with the Win32 error and the number of open attempts.</summary>
public readonly record struct ClipboardWriteResult(bool Succeeded, ClipboardWriteFailure Failure, int NativeError, int Attempts)
{
    public static ClipboardWriteResult Success(int attempts) => new(true, ClipboardWriteFailure.None, 0, attempts);

    public static ClipboardWriteResult Failed(ClipboardWriteFailure failure, int nativeError, int attempts)
        => new(false, failure, nativeError, attempts);
}
