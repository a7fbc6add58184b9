/*
 * Lists saved dictations from App.Current.History and rebuilds the ListBox items from scratch on
 * every reload. A reload happens when the window loads, 160 ms after search typing pauses, and
 * after each successful pin, unpin or delete. Entries are grouped with pinned ones first, then by
 * local calendar day, newest first. Each group adds a header item followed by its row items. Every
 * item is a non-focusable ListBoxItem with an automation name and id, so UI automation can find
 * headers, rows, empty states and each row's Copy/Pin/Delete buttons.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using CytaNia.App.Services;
using CytaNia.Core.History;

namespace CytaNia.App.Windows
{
    public partial class HistoryWindow : Window
    {
        /// <summary>
        /// Debounce timer: each keystroke restarts it, so a search query runs only once typing has
        /// paused for the full interval.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _searchTimer;

        public HistoryWindow()
        {
            InitializeComponent();
            _searchTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(160)
            };
            // Stopping before Reload makes the timer one-shot. Without the Stop it would keep
            // ticking and reload every 160 ms.
            _searchTimer.Tick += (_, _) => { _searchTimer.Stop(); Reload(); };
            Loaded += (_, _) => Reload();
        }

        private void Reload()
        {
            try
            {
                // ReloadCore can throw after it has partly filled the list. The catch clears the
                // items again, so the unavailable panel ends up as the only item.
                ReloadCore();
            }
            catch (Exception ex)
            {
                FileLog.Warn($"history reload failed: {ex.Message}");
                EntryList.Items.Clear();
                HistorySummaryText.Text = "History is temporarily unavailable";
                EntryList.Items.Add(BuildUnavailableState());
            }
        }

        private void ReloadCore()
        {
            // Whitespace-only text counts as no search. That also picks the "No saved dictations
            // yet" wording over "No matches".
            var search = string.IsNullOrWhiteSpace(SearchBox.Text) ? null : SearchBox.Text.Trim();
            // At most 300 entries come back, so the summary count and word total cover only those.
            var entries = App.Current.History.Recent(limit: 300, search: search);
            EntryList.Items.Clear();
            // Example: two entries with 5 and 7 words give "2 saved dictations · 12 words", and N0
            // adds thousands separators to large totals. A single entry shows no word total.
            HistorySummaryText.Text = entries.Count switch
            {
                0 when search == null => "No saved dictations yet",
                0 => "No matches",
                1 => "1 saved dictation",
                _ => $"{entries.Count} saved dictations · {entries.Sum(entry => entry.WordCount):N0} words"
            };

            // Headers and rows share one flat list: each header is followed directly by its own
            // rows.
            foreach (var group in Group(entries))
            {
                EntryList.Items.Add(BuildGroupHeader(group.Label, group.Entries.Count));
                foreach (var entry in group.Entries) EntryList.Items.Add(BuildRow(entry));
            }

            // With zero entries Group yields nothing, so this empty-state panel is the only item.
            if (entries.Count == 0) EntryList.Items.Add(BuildEmptyState(search));
        }

        private static IEnumerable<(string Label, IReadOnlyList<HistoryEntry> Entries)> Group(
            IReadOnlyList<HistoryEntry> entries)
        {
            // Pinned entries appear only under PINNED. The day grouping below excludes them, so
            // they never show twice.
            var pinned = entries.Where(entry => entry.Pinned)
                .OrderByDescending(entry => entry.Timestamp).ToList();
            if (pinned.Count > 0) yield return ("PINNED", pinned);

            // Both today and the grouping key are local dates. For example, an entry stamped 23:30
            // local time the previous evening lands under YESTERDAY, whatever its UTC day.
            var today = DateTimeOffset.Now.Date;
            var byDay = entries.Where(entry => !entry.Pinned)
                .GroupBy(entry => entry.Timestamp.LocalDateTime.Date)
                .OrderByDescending(group => group.Key);
            foreach (var group in byDay)
            {
                // Older days get a weekday, month name and day, uppercased. The year is not shown,
                // so two years' same-day groups look alike, though they stay separate because the
                // key includes the year.
                var label = group.Key == today ? "TODAY"
                    : group.Key == today.AddDays(-1) ? "YESTERDAY"
                    : group.Key.ToString("dddd, MMMM d").ToUpperInvariant();
                yield return (label, group.OrderByDescending(entry => entry.Timestamp).ToList());
            }
        }

        private UIElement BuildGroupHeader(string label, int count)
        {
            // The label sits in the auto column and the count is right-aligned in the star column
            // that fills the remaining width.
            var grid = new Grid { Margin = new Thickness(3, 13, 3, 8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var heading = new TextBlock { Text = label, Style = (Style)FindResource("LabelCapsText") };
            grid.Children.Add(heading);
            var countText = new TextBlock
            {
                Text = count.ToString(),
                Style = (Style)FindResource("MutedText"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            Grid.SetColumn(countText, 1);
            grid.Children.Add(countText);
            // AutomationToken strips spaces and punctuation, so a label such as "MONDAY, JUNE 3"
            // becomes the id suffix "MONDAYJUNE3".
            return AccessibleItem(grid,
                $"{label}, {count} {(count == 1 ? "dictation" : "dictations")}",
                "HistoryGroup-" + AutomationToken(label));
        }

        private UIElement BuildRow(HistoryEntry entry)
        {
            // Pinned rows get 20 instead of 16 left padding, indenting them slightly.
            var border = new Border
            {
                Background = (System.Windows.Media.Brush)FindResource("SurfaceElevated"),
                BorderBrush = (System.Windows.Media.Brush)FindResource("Hairline"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(entry.Pinned ? 20 : 16, 14, 12, 14),
                Margin = new Thickness(0)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var content = new StackPanel { Margin = new Thickness(0, 0, 20, 0) };
            var meta = new TextBlock
            {
                Text = $"{entry.Timestamp:h:mm tt}  ·  {entry.AppName}  ·  {entry.WordCount} {(entry.WordCount == 1 ? "word" : "words")}",
                Style = (Style)FindResource("MutedText")
            };
            // MaxHeight with CharacterEllipsis only clips the displayed text. Copy still places
            // the full entry.Text on the clipboard.
            var text = new TextBlock
            {
                Text = entry.Text,
                Style = (Style)FindResource("BodyText"),
                Margin = new Thickness(0, 6, 0, 0),
                MaxHeight = 70,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            content.Children.Add(meta);
            content.Children.Add(text);
            grid.Children.Add(content);

            var actions = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            Grid.SetColumn(actions, 1);

            var copy = ActionButton("Copy", "HistoryCopy-" + entry.Id);
            // While "Copied" shows, the button is disabled for 1.4 s so clicks cannot stack. If
            // SetText throws, the label becomes "Try again" and the button stays enabled.
            copy.Click += async (_, _) =>
            {
                try
                {
                    Clipboard.SetText(entry.Text);
                    copy.Content = "Copied";
                    copy.IsEnabled = false;
                    await Task.Delay(1400);
                    copy.Content = "Copy";
                    copy.IsEnabled = true;
                }
                catch (Exception ex)
                {
                    FileLog.Warn($"history copy failed: {ex.Message}");
                    copy.Content = "Try again";
                }
            };
            actions.Children.Add(copy);

            var pinLabel = entry.Pinned ? "Unpin" : "Pin";
            var pin = ActionButton(pinLabel, "HistoryPin-" + entry.Id);
            // entry.Pinned is the value from when this row was built. Reload after a successful
            // change replaces the row, so the stale entry is not acted on twice.
            pin.Click += (_, _) => TryHistoryChange(
                () => { if (entry.Pinned) App.Current.History.Unpin(entry.Id); else App.Current.History.Pin(entry.Id); },
                entry.Pinned ? "unpin" : "pin");
            actions.Children.Add(pin);

            var delete = ActionButton("Delete", "HistoryDelete-" + entry.Id, danger: true);
            delete.Click += (_, _) =>
            {
                var answer = MessageBox.Show(this,
                    "Delete this saved dictation?\n\nThis removes the local recovery copy and cannot be undone.",
                    "Delete dictation",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                // Only an explicit Yes deletes. No, or closing the dialog, leaves the entry alone.
                if (answer != MessageBoxResult.Yes) return;
                TryHistoryChange(() => App.Current.History.Delete(entry.Id), "delete");
            };
            actions.Children.Add(delete);
            grid.Children.Add(actions);
            border.Child = grid;

            // The accessible name carries at most the first 180 characters plus an ellipsis,
            // keeping long dictations from flooding screen readers.
            var preview = entry.Text.Length > 180 ? entry.Text[..180] + "…" : entry.Text;
            return AccessibleItem(border,
                $"{entry.Timestamp:h:mm tt}, {entry.AppName}, {entry.WordCount} {(entry.WordCount == 1 ? "word" : "words")}. {preview}",
                "HistoryEntry-" + entry.Id);
        }

        private Button ActionButton(string label, string automationId, bool danger = false)
        {
            var button = new Button
            {
                Content = label,
                Style = (Style)FindResource(danger ? "DangerGhostButton" : "GhostButton"),
                MinHeight = 40,
                Padding = new Thickness(10, 0, 10, 0),
                Margin = new Thickness(4, 0, 0, 0),
                FontSize = 12.5
            };
            // The automation name is fixed at creation. Later Content changes such as "Copied" or
            // "Try again" do not update it.
            AutomationProperties.SetName(button, label);
            AutomationProperties.SetAutomationId(button, automationId);
            return button;
        }

        private UIElement BuildEmptyState(string? search)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 95, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            panel.Children.Add(new TextBlock
            {
                Text = search == null ? "Your next dictation will appear here." : "No dictations match that search.",
                Style = (Style)FindResource("H2Text"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            });
            panel.Children.Add(new TextBlock
            {
                Text = search == null
                    ? "History is a private recovery copy stored only on this computer."
                    : "Try fewer words, or search for the application name.",
                Style = (Style)FindResource("SecondaryText"),
                Margin = new Thickness(0, 6, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            });
            return AccessibleItem(panel,
                search == null ? "No saved dictations yet" : "No dictations match that search",
                "HistoryEmptyState");
        }

        private UIElement BuildUnavailableState()
        {
            var panel = new StackPanel { Margin = new Thickness(0, 95, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            panel.Children.Add(new TextBlock
            {
                Text = "CytaNia could not read local history.",
                Style = (Style)FindResource("H2Text"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            });
            panel.Children.Add(new TextBlock
            {
                Text = "Close other programs using the history files, then reopen this window.",
                Style = (Style)FindResource("SecondaryText"),
                Margin = new Thickness(0, 6, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            });
            return AccessibleItem(panel, "Local history is temporarily unavailable", "HistoryUnavailableState");
        }

        /// <summary>
        /// Reload runs only after the action returns without throwing. Reload handles its own
        /// failures, so this catch only sees failures from the pin, unpin or delete call itself,
        /// and the list is left as it was.
        /// </summary>
        private void TryHistoryChange(Action action, string operation)
        {
            try
            {
                action();
                Reload();
            }
            catch (Exception ex)
            {
                FileLog.Warn($"history {operation} failed: {ex.Message}");
                MessageBox.Show(this,
                    $"CytaNia could not {operation} that entry. The original history was left intact.\n\n" +
                    "Close any program using the history files and try again.",
                    "History change not completed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private static ListBoxItem AccessibleItem(UIElement content, string name, string automationId)
        {
            // Not focusable, so keyboard focus skips the item wrappers and moves between the
            // action buttons inside rows.
            var item = new ListBoxItem
            {
                Content = content,
                Focusable = false,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch
            };
            AutomationProperties.SetName(item, name);
            AutomationProperties.SetAutomationId(item, automationId);
            return item;
        }

        private static string AutomationToken(string value) =>
            string.Concat(value.Where(char.IsLetterOrDigit));

        private void UpdateSearchUi()
        {
            var empty = string.IsNullOrEmpty(SearchBox.Text);
            // The hint shows only when the box is empty and unfocused. The clear button shows
            // whenever there is any text, including plain whitespace.
            SearchHint.Visibility = empty && !SearchBox.IsKeyboardFocusWithin
                ? Visibility.Visible : Visibility.Collapsed;
            ClearSearchButton.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        }

        private void OnSearchChanged(object sender, TextChangedEventArgs e)
        {
            UpdateSearchUi();
            // Stop then Start resets the interval, so the tick only arrives 160 ms after the last
            // change.
            _searchTimer.Stop();
            _searchTimer.Start();
        }

        private void OnSearchFocusChanged(object sender, RoutedEventArgs e) => UpdateSearchUi();

        private void OnClearSearch(object sender, RoutedEventArgs e)
        {
            // Clearing raises TextChanged, which goes through OnSearchChanged, so the reload still
            // waits for the debounce timer.
            SearchBox.Clear();
            SearchBox.Focus();
        }

        private void OnHistorySettings(object sender, RoutedEventArgs e) =>
            App.Current.ShowSettingsSection(5);
    }
}
