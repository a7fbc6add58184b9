using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CytaNia.TriggerPicker.Controls;

// =======================================================================
//  GraphicBase
// -----------------------------------------------------------------------
//  Host UserControls extend this and name the SelectableControls they
//  contain with underscores (e.g. Name="key_Escape").
//
//  This base locates those placeholders, remembers the control that the
//  user picked, and reports the selection through SelectionChanged.
// =======================================================================
public abstract class GraphicBase : UserControl
{
    private readonly Dictionary<string, SelectableControl> _byId =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SelectableControl> _byCode =
        new(StringComparer.OrdinalIgnoreCase);
    private bool _indexed;

    // ---- Behaviour ----
    /// <summary>
    /// False (default): a single selection that replaces the previous one.
    /// True: each pick is added without clearing the others.
    /// </summary>
    public bool AllowMultiple { get; set; } = false;

    /// <summary>Raised after the user picks or changes a control.</summary>
    public event EventHandler<SelectionEventArgs>? SelectionChanged;

    /// <summary>Every selectable control hosted inside this control.</summary>
    public IReadOnlyCollection<SelectableControl> Controls
    {
        get
        {
            EnsureIndex();
            return _byId.Values;
        }
    }

    /// <summary>All the controls whose state is <see cref="TriggerState.Selected"/>.</summary>
    public IEnumerable<SelectableControl> Selected => Controls.Where(c => c.State == TriggerState.Selected);

    // ---- Discovery ----
    private void EnsureIndex()
    {
        if (_indexed) return;

        var found = Descendants(this).OfType<SelectableControl>().ToList();
        // An empty result leaves _indexed false, so the next call walks the visual tree again
        // instead of caching an empty index.
        if (found.Count == 0) return;   // hosted later (e.g. from a DataTemplate) - try again.

        _byId.Clear();
        _byCode.Clear();

        foreach (var c in found)
        {
            // Names cannot contain dashes, so "key_Escape" is stored as "key-Escape";
            // SelectionEventArgs.Id uses the same mapping.
            var id = (c.Name ?? string.Empty).Replace('_', '-');
            if (!string.IsNullOrEmpty(id)) _byId[id] = c;

            var code = SelectableControl.GetCode(c);
            // A duplicate Code overwrites the earlier entry, so Find by that code returns the
            // control indexed last.
            if (!string.IsNullOrEmpty(code)) _byCode[code] = c;

            // Removing before adding keeps one subscription per control if indexing ever runs
            // again.
            c.Invoked -= OnControlInvoked;
            c.Invoked += OnControlInvoked;
        }

        _indexed = true;
    }

    private void OnControlInvoked(object? sender, EventArgs e)
    {
        if (sender is SelectableControl c) Choose(c);
    }

    // ---- Public API ----
    /// <summary>Find a control by its id (XAML name with underscores as dashes) or its Code.</summary>
    public SelectableControl? Find(string? idOrCode)
    {
        EnsureIndex();
        if (idOrCode is null) return null;
        // Ids are checked before codes, so a code equal to some control's id resolves to that id's
        // control. Both lookups ignore case.
        return _byId.TryGetValue(idOrCode, out var c) ? c
             : _byCode.TryGetValue(idOrCode, out var d) ? d
             : null;
    }

    /// <summary>Select a control programmatically (used to pre-select a previously chosen trigger).</summary>
    public void Select(string? idOrCode)
    {
        if (Find(idOrCode) is { } c) Choose(c);
    }

    private void Choose(SelectableControl c)
    {
        // In single mode every control is cleared first, so at most one stays selected; in
        // multiple mode picks accumulate.
        if (!AllowMultiple) ClearSelection();
        c.Select();

        // Raised for every pick, including a programmatic Select and a re-pick of a control that
        // is already selected.
        SelectionChanged?.Invoke(this, new SelectionEventArgs
        {
            Control = c,
            Id = (c.Name ?? "").Replace('_', '-'),
            Code = SelectableControl.GetCode(c),
            Display = SelectableControl.GetDisplay(c)
        });
    }

    /// <summary>
    /// Mark one or more triggers as detected.
    /// </summary>
    public void MarkDetected(string? idOrCode) => Find(idOrCode)?.MarkDetected();

    public void MarkDetected(IEnumerable<string?> idsOrCodes)
    {
        foreach (var id in idsOrCodes)
            MarkDetected(id);
    }

    /// <summary>Clear every selection.</summary>
    public void ClearSelection()
    {
        EnsureIndex();
        // Controls without a Name are missing from _byId and are not cleared here.
        foreach (var c in _byId.Values) c.Clear();
    }

    // ---- Helpers ----
    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            yield return child;
            // Depth-first and pre-order: each child is yielded before its own descendants.
            foreach (var nested in Descendants(child))
                yield return nested;
        }
    }

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        // Indexing waits until Loaded because the templated children may not exist in the visual
        // tree during initialisation.
        Loaded += (_, _) => EnsureIndex();
    }

    public sealed class SelectionEventArgs : EventArgs
    {
        public required SelectableControl Control { get; init; }
        /// <summary>XAML name with underscores converted to dashes (e.g. "key-Escape").</summary>
        public required string Id { get; init; }
        public string? Code { get; init; }
        public string? Display { get; init; }
    }
}
