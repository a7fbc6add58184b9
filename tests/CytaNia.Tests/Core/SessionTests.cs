/*
 * Covers the session input rules: how TriggerCode parses, names, matches and classifies trigger
 * codes; how TriggerInterpreter turns timed presses and releases into start and stop in the
 * adaptive, hold and toggle modes; and how SessionTransitionGate queues starts and stops that
 * arrive during a transition.
 */
using CytaNia.Core.Session;
using CytaNia.Core.Settings;

namespace CytaNia.Tests.Core;

public class TriggerCodeTests
{
    [Fact]
    public void ParseCanonicalisesOrderCaseAndRepeats()
    {
        // Parts are trimmed, matched without regard to case, and deduplicated, then put in a fixed
        // order with modifiers first and control before shift.
        var parsed = TriggerCode.Parse(" keya + shiftleft+controlleft+ShiftLeft ")!;
        Assert.Equal("ControlLeft+ShiftLeft+KeyA", parsed.Canonical);
        Assert.Equal(["ControlLeft", "ShiftLeft", "KeyA"], parsed.Parts);
        // Two non-modifier keys, or any unknown part, make the whole code invalid, and Parse
        // returns null.
        Assert.Null(TriggerCode.Parse("KeyA+KeyB"));
        Assert.Null(TriggerCode.Parse("ControlLeft+Bogus"));
        // Canonicalize returns a string: it strips the leading zero in f05, and a blank input
        // falls back to CapsLock.
        Assert.Equal("F5", TriggerCode.Canonicalize("f05"));
        Assert.Equal("CapsLock", TriggerCode.Canonicalize(""));
    }

    [Fact]
    public void DescribeNamesEachPart()
    {
        // Parts are described in canonical order, so the control key comes first even when typed
        // last.
        Assert.Equal("Left Ctrl + Spacebar", TriggerCode.Describe("space+controlleft"));
        Assert.Equal("Forward mouse button", TriggerCode.Describe("xbutton2"));
        Assert.Equal("Unknown trigger", TriggerCode.Describe("nope"));
    }

    [Fact]
    public void MatchesEitherSideModifiersAndIgnoresExtraKeys()
    {
        // Left and right modifiers match each other, case is ignored, and extra held keys do not
        // block a match, but a missing modifier does.
        Assert.True(TriggerCode.Matches("ControlLeft+KeyA", ["ControlRight", "keya", "ShiftLeft"]));
        Assert.False(TriggerCode.Matches("ControlLeft+KeyA", ["KeyA"]));
        Assert.False(TriggerCode.Matches("garbage", ["KeyA"]));
    }

    /// <summary>
    /// A mouse right button in a chord and an unknown code are forbidden, while F5 and
    /// modifier-only chords need confirmation.
    /// </summary>
    [Theory]
    [InlineData("ControlLeft+RightButton", TriggerSafety.Forbidden)]
    [InlineData("unknown", TriggerSafety.Forbidden)]
    [InlineData("F13", TriggerSafety.Safe)]
    [InlineData("ControlLeft+KeyA", TriggerSafety.Safe)]
    [InlineData("MiddleButton", TriggerSafety.Safe)]
    [InlineData("F5", TriggerSafety.RequiresConfirmation)]
    [InlineData("ControlLeft+ShiftLeft", TriggerSafety.RequiresConfirmation)]
    public void ClassifySafety(string code, TriggerSafety expected) => Assert.Equal(expected, TriggerCode.ClassifySafety(code));
}

public class TriggerInterpreterTests
{
    [Fact]
    public void AdaptiveTapLatchesAndLongHoldIsPushToTalk()
    {
        // Times are millisecond ticks: a 120 ms release counts as a tap and latches the recording,
        // so the next press does nothing and its release stops it.
        var i = new TriggerInterpreter();
        Assert.Equal(TriggerAction.Start, i.OnPressed(0));
        Assert.Equal(TriggerAction.None, i.OnReleased(120));
        Assert.Equal(TriggerAction.None, i.OnPressed(5000));
        Assert.Equal(TriggerAction.Stop, i.OnReleased(5010));

        // Held 400 ms, the press works as push-to-talk and its release stops the recording.
        Assert.Equal(TriggerAction.Start, i.OnPressed(6000));
        Assert.Equal(TriggerAction.Stop, i.OnReleased(6400));

        // The tick counter wraps: 4294967290 → 10 is a 16 ms tap.
        Assert.Equal(TriggerAction.Start, i.OnPressed(4294967290));
        Assert.Equal(TriggerAction.None, i.OnReleased(10));
        // The gap 4294967290 → 10 wraps through 2^32. Without this notice, the press at 20 would
        // be handled like the press at 5000 while latched and return None.
        i.NotifyStoppedExternally();
        Assert.Equal(TriggerAction.Start, i.OnPressed(20));
    }

    [Fact]
    public void HoldIgnoresAutoRepeatAndStopsOnRelease()
    {
        var i = new TriggerInterpreter();
        // A release with nothing running is ignored, and so is a second press while held, as
        // keyboard auto-repeat sends.
        Assert.Equal(TriggerAction.None, i.OnReleased(0, TriggerActivationMode.Hold));
        Assert.Equal(TriggerAction.Start, i.OnPressed(0, TriggerActivationMode.Hold));
        Assert.Equal(TriggerAction.None, i.OnPressed(30, TriggerActivationMode.Hold));
        Assert.Equal(TriggerAction.Stop, i.OnReleased(50, TriggerActivationMode.Hold));
    }

    [Fact]
    public void ToggleStartsAndStopsOnPressOnly()
    {
        var i = new TriggerInterpreter();
        // In Toggle mode releases never act, and each press flips between start and stop.
        Assert.Equal(TriggerAction.Start, i.OnPressed(0, TriggerActivationMode.Toggle));
        Assert.Equal(TriggerAction.None, i.OnReleased(2000, TriggerActivationMode.Toggle));
        Assert.Equal(TriggerAction.Stop, i.OnPressed(3000, TriggerActivationMode.Toggle));
    }
}

public class SessionTransitionGateTests
{
    [Fact]
    public void StartAskedDuringStopRunsWhenTheStopCompletes()
    {
        var gate = new SessionTransitionGate();
        // Only one start may be pending, so a second request while starting is rejected.
        Assert.Equal(StartRequestResult.Accepted, gate.RequestStart());
        Assert.Equal(StartRequestResult.Rejected, gate.RequestStart());
        Assert.Equal(StartCompletionResult.Completed, gate.CompleteStart());
        Assert.True(gate.IsRunning);
        Assert.Equal(StopRequestResult.Started, gate.RequestStop(cancelQueuedStart: false));
        // An external stop cannot begin while a stop is already under way.
        Assert.False(gate.BeginExternalStop());
        // A start asked for during a stop is queued, and CompleteStop reports it, so the gate
        // stays active, though not running, until CompleteStart.
        Assert.Equal(StartRequestResult.Queued, gate.RequestStart());
        Assert.Equal(StopCompletionResult.QueuedStartPending, gate.CompleteStop());
        Assert.True(gate.IsActive && !gate.IsRunning);
        Assert.Equal(StartCompletionResult.Completed, gate.CompleteStart());
    }

    [Fact]
    public void StopAskedDuringStartRunsWhenTheStartCompletes()
    {
        var gate = new SessionTransitionGate();
        gate.RequestStart();
        // A stop asked for while a start is in flight is queued and comes out as
        // CompletedAndStopRequested when the start completes.
        Assert.Equal(StopRequestResult.Queued, gate.RequestStop(cancelQueuedStart: true));
        Assert.Equal(StartCompletionResult.CompletedAndStopRequested, gate.CompleteStart());
        Assert.Equal(StopRequestResult.AlreadyStopping, gate.RequestStop(cancelQueuedStart: true));
        Assert.Equal(StopCompletionResult.NoQueuedStart, gate.CompleteStop());
        Assert.False(gate.IsActive);
        Assert.Equal(StopRequestResult.NotActive, gate.RequestStop(cancelQueuedStart: true));
    }

    [Fact]
    public void QueuedStartCanBeCancelledAndDisposeRejectsLaterStarts()
    {
        var gate = new SessionTransitionGate();
        gate.RequestStart();
        gate.CompleteStart();
        // An external stop on a running gate succeeds and leaves it stopping, so the following
        // RequestStart is queued and the stop with cancelQueuedStart drops it.
        Assert.True(gate.BeginExternalStop());
        gate.RequestStart();
        Assert.Equal(StopRequestResult.Cancelled, gate.RequestStop(cancelQueuedStart: true));
        Assert.Equal(StopCompletionResult.NoQueuedStart, gate.CompleteStop());

        gate.RequestStart();
        // StartFailed clears the pending start, so CompleteStart then finds nothing starting.
        gate.StartFailed();
        Assert.Equal(StartCompletionResult.NotStarting, gate.CompleteStart());
        // After Dispose every start request is rejected.
        gate.Dispose();
        Assert.Equal(StartRequestResult.Rejected, gate.RequestStart());
    }
}
