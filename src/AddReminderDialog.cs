/*
 * Builds a code-only WPF dialog that collects a reminder's title, description, time, optional
 * date, recurrence and target note, then turns those choices into note text. The constructor lays
 * out the controls and wires the Add button, which validates the input and sets DialogResult to
 * true only once every check passes. The caller then reads the trimmed text properties and
 * SelectedNoteName, and calls BuildChildSection or BuildReminderToken. Those read the combos
 * through the RecurrenceTag, WeekDayTag and MonthDayTag helpers. The date field and the week-day
 * and month-day pickers swap visibility as the repeat choice changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using NexJot.Models;

namespace NexJot
{
    public class AddReminderDialog : Window
    {
        private readonly TextBox    _titleInput;
        private readonly TextBox    _descInput;
        private readonly TextBox    _timeInput;
        private readonly TextBox    _dateInput;
        private readonly ComboBox   _noteCombo;
        private readonly ComboBox   _repeatCombo;
        private readonly ComboBox   _weekDayCombo;
        private readonly ComboBox   _monthDayCombo;
        private readonly StackPanel _weekDayWrap;
        private readonly StackPanel _monthDayWrap;
        private readonly StackPanel _dateWrap;
        /// <summary>
        /// Selects day-first (true) or month-first order for the date placeholder, the validation
        /// hint and the parsing in IsValidDate.
        /// </summary>
        private readonly bool       _ukDateFormat;

        /// <summary>
        /// These four properties trim on every read, so leading or trailing spaces typed by the
        /// user never reach the built token.
        /// </summary>
        public string ReminderTitle => _titleInput.Text.Trim();
        public string Description   => _descInput.Text.Trim();
        public string TimeRaw       => _timeInput.Text.Trim();
        public string DateRaw       => _dateInput.Text.Trim();

        public string? SelectedNoteName
        {
            get
            {
                // Null when nothing is selected or when the selected item's Tag is not a string.
                var tag = (_noteCombo.SelectedItem as ComboBoxItem)?.Tag as string;
                // The "__none__" sentinel on the first item maps to null, so a caller sees null
                // both for "no note" and for no selection.
                return (tag is null || tag == "__none__") ? null : tag;
            }
        }

        public AddReminderDialog(IEnumerable<string> noteNames, bool ukDateFormat)
        {
            _ukDateFormat = ukDateFormat;
            Title                 = "Add Reminder — NexJot";
            Width                 = 480;
            SizeToContent         = SizeToContent.Height;
            ResizeMode            = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background     = Theme.BgBase;
            BorderBrush    = Theme.Accent;
            BorderThickness = new Thickness(1);

            var outer = new Border
            {
                Background = Theme.BgBase,
                Padding    = new Thickness(20, 16, 20, 16)
            };

            var panel = new StackPanel();

            // ── Title ─────────────────────────────────────────────
            panel.Children.Add(DialogControls.MakeLabel("Title", required: true));
            _titleInput = DialogControls.MakeTextBox("Short name for this reminder");
            _titleInput.Margin = new Thickness(0, 4, 0, 12);
            panel.Children.Add(_titleInput);

            // ── Description ───────────────────────────────────────
            panel.Children.Add(DialogControls.MakeLabel("Description — optional"));
            _descInput = DialogControls.MakeTextBox("Extra detail shown in the note");
            _descInput.AcceptsReturn        = true;
            _descInput.TextWrapping         = TextWrapping.Wrap;
            _descInput.MinHeight            = 48;
            _descInput.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _descInput.Margin               = new Thickness(0, 4, 0, 12);
            panel.Children.Add(_descInput);

            // ── Time + Date ───────────────────────────────────────
            var timeDateGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            timeDateGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            timeDateGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            timeDateGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var timeWrap = new StackPanel();
            timeWrap.Children.Add(DialogControls.MakeLabel("Time", required: true));
            _timeInput = DialogControls.MakeTextBox("e.g. 3:45 pm or 15:30");
            // The pre-fill that follows formats with the invariant culture and lowercases the
            // result, so 15 minutes after 14:40 gives "2:55 pm" whatever the machine's locale.
            _timeInput.Margin = new Thickness(0, 4, 0, 0);
            // Pre-fill with the time 15 min from now
            _timeInput.Text = DateTime.Now.AddMinutes(15).ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture).ToLowerInvariant();
            timeWrap.Children.Add(_timeInput);
            Grid.SetColumn(timeWrap, 0);
            timeDateGrid.Children.Add(timeWrap);

            _dateWrap = new StackPanel();
            // The placeholder and sample follow _ukDateFormat, showing "22/4" for day-first and
            // "4/22" otherwise, the same order IsValidDate parses.
            string datePlaceholder = _ukDateFormat ? "DD/MM (blank = today)" : "MM/DD (blank = today)";
            _dateWrap.Children.Add(DialogControls.MakeLabel("Date — " + datePlaceholder));
            _dateInput = DialogControls.MakeTextBox(_ukDateFormat ? "e.g. 22/4" : "e.g. 4/22");
            _dateInput.Margin = new Thickness(0, 4, 0, 0);
            _dateWrap.Children.Add(_dateInput);
            Grid.SetColumn(_dateWrap, 2);
            timeDateGrid.Children.Add(_dateWrap);

            panel.Children.Add(timeDateGrid);

            // ── Repeat ────────────────────────────────────────────
            var repeatRow = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            repeatRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            repeatRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            repeatRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Repeat type
            var repeatWrap = new StackPanel();
            repeatWrap.Children.Add(DialogControls.MakeLabel("Repeat", required: true));
            // The tags are the recurrence keywords that BuildReminderToken and
            // UpdateRecurrenceVisibility switch on; "none" comes first, so index 0 means a
            // one-time reminder.
            _repeatCombo = MakeRecurrenceCombo();
            _repeatCombo.Items.Add(MakeComboItem("One time only", "none",    Theme.FgDefault));
            _repeatCombo.Items.Add(MakeComboItem("Daily",         "daily",   Theme.FgDefault));
            _repeatCombo.Items.Add(MakeComboItem("Weekly",        "weekly",  Theme.FgDefault));
            _repeatCombo.Items.Add(MakeComboItem("Monthly",       "monthly", Theme.FgDefault));
            _repeatCombo.SelectedIndex = 0;
            // The handler is subscribed after SelectedIndex is set, so it does not fire here.
            // UpdateRecurrenceVisibility touches _weekDayWrap and _monthDayWrap, which are still
            // null at this point, so an earlier hookup would throw. The initial visibilities
            // already match "none".
            _repeatCombo.SelectionChanged += (_, _) => UpdateRecurrenceVisibility();
            _repeatCombo.Margin = new Thickness(0, 4, 0, 0);
            repeatWrap.Children.Add(_repeatCombo);
            Grid.SetColumn(repeatWrap, 0);
            repeatRow.Children.Add(repeatWrap);

            // Weekly day picker (hidden until "Weekly" is chosen)
            _weekDayWrap = new StackPanel { Visibility = Visibility.Collapsed };
            _weekDayWrap.Children.Add(DialogControls.MakeLabel("Day of week"));
            _weekDayCombo = MakeRecurrenceCombo();
            var days = new[] { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };
            // Short day names written into the token, parallel by index to days, e.g. "fri" for
            // Friday.
            var dayTags = new[] { "mon", "tue", "wed", "thu", "fri", "sat", "sun" };
            for (int i = 0; i < days.Length; i++)
                _weekDayCombo.Items.Add(MakeComboItem(days[i], dayTags[i], Theme.FgDefault));
            _weekDayCombo.SelectedIndex = 0;
            _weekDayCombo.Margin = new Thickness(0, 4, 0, 0);
            _weekDayWrap.Children.Add(_weekDayCombo);
            Grid.SetColumn(_weekDayWrap, 2);
            repeatRow.Children.Add(_weekDayWrap);

            // Monthly day picker (hidden until "Monthly" is chosen)
            _monthDayWrap = new StackPanel { Visibility = Visibility.Collapsed };
            _monthDayWrap.Children.Add(DialogControls.MakeLabel("Day of month"));
            _monthDayCombo = MakeRecurrenceCombo();
            // Each item's tag is its own number as a string, so choosing 15 puts "monthly 15" into
            // the token; all 31 days are listed whatever the month.
            for (int d = 1; d <= 31; d++)
                _monthDayCombo.Items.Add(MakeComboItem(d.ToString(), d.ToString(), Theme.FgDefault));
            _monthDayCombo.SelectedIndex = 0;
            _monthDayCombo.Margin = new Thickness(0, 4, 0, 0);
            _monthDayWrap.Children.Add(_monthDayCombo);
            Grid.SetColumn(_monthDayWrap, 2);
            repeatRow.Children.Add(_monthDayWrap);

            panel.Children.Add(repeatRow);

            // ── Note selector ─────────────────────────────────────
            panel.Children.Add(DialogControls.MakeLabel("Attach to note", required: true));
            _noteCombo = new ComboBox
            {
                Background      = Theme.BgPanel,
                Foreground      = Theme.FgDefault,
                BorderBrush     = Theme.Border,
                BorderThickness = new Thickness(1),
                Padding         = new Thickness(6, 4, 6, 4),
                Margin          = new Thickness(0, 4, 0, 12),
                FontSize        = 12
            };
            // SelectedNoteName turns the "__none__" tag of this first entry into null.
            _noteCombo.Items.Add(new ComboBoxItem
            {
                Content    = "— No note (create new \"Reminders\" note) —",
                Tag        = "__none__",
                Foreground = Theme.FgMuted,
                Background = Theme.BgPanel
            });
            // Ordinal case-insensitive sort, so "apple" lists before "Banana" regardless of
            // capitalisation.
            foreach (var n in noteNames.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                _noteCombo.Items.Add(new ComboBoxItem
                {
                    Content    = n,
                    Tag        = n,
                    Foreground = Theme.FgDefault,
                    Background = Theme.BgPanel
                });
            _noteCombo.SelectedIndex = 0;
            panel.Children.Add(_noteCombo);

            // ── Info note ─────────────────────────────────────────
            panel.Children.Add(new TextBlock
            {
                Text       = "Reminders fire while NexJot is open and appear in the Reminders panel.",
                Foreground = Theme.FgMuted,
                FontSize   = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin     = new Thickness(0, 0, 0, 14)
            });

            // ── Buttons ───────────────────────────────────────────
            var btnRow = new StackPanel
            {
                Orientation         = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            var cancel = DialogControls.MakeButton("Cancel", false);
            var ok     = DialogControls.MakeButton("Add",    true);
            // Setting DialogResult on a window opened with ShowDialog closes it and returns that
            // value.
            cancel.Click += (_, _) => { DialogResult = false; };
            // Checks run in order: title present, time present, time parseable, then date. Each
            // failure shows a message, focuses the offending box and returns without setting
            // DialogResult, so the dialog stays open.
            ok.Click     += (_, _) =>
            {
                if (string.IsNullOrWhiteSpace(_titleInput.Text))
                {
                    NexJotDialog.ShowInfo(this, "Please enter a title.", "Add Reminder");
                    _titleInput.Focus();
                    return;
                }
                if (string.IsNullOrWhiteSpace(_timeInput.Text))
                {
                    NexJotDialog.ShowInfo(this, "Please enter a time.", "Add Reminder");
                    _timeInput.Focus();
                    return;
                }
                if (!IsValidTime(_timeInput.Text))
                {
                    NexJotDialog.ShowWarning(this, "Please enter a valid time, e.g. \"3:45 pm\" or \"15:30\".", "Add Reminder");
                    _timeInput.Focus();
                    _timeInput.SelectAll();
                    return;
                }
                // The date is checked only for one-time reminders, and only when something was
                // typed. For repeating reminders the date box is hidden and BuildReminderToken
                // ignores it, so a stale entry there never blocks Add.
                if (RecurrenceTag == "none"
                    && !string.IsNullOrWhiteSpace(_dateInput.Text)
                    && !IsValidDate(_dateInput.Text))
                {
                    string hint = _ukDateFormat ? "DD/MM" : "MM/DD";
                    NexJotDialog.ShowWarning(this, $"Please enter a valid date in {hint} format, or leave it blank for today.", "Add Reminder");
                    _dateInput.Focus();
                    _dateInput.SelectAll();
                    return;
                }
                DialogResult = true;
            };
            btnRow.Children.Add(cancel);
            btnRow.Children.Add(new Border { Width = 8 });
            btnRow.Children.Add(ok);
            panel.Children.Add(btnRow);

            outer.Child = panel;
            Content = outer;

            // Focus is set on Loaded, once the window is actually shown.
            Loaded += (_, _) => _titleInput.Focus();
        }

        // ── Build child section text ──────────────────────────────
        // Produces:  ## Title {#id}\nDescription\n[@time date]\n---
        public string BuildChildSection()
        {
            // Example: title "Pay rent", blank description, time "9:00 am" and monthly on day 1
            // give three lines: "## Pay rent {#id}", "[@9:00 am monthly 1]" and "---". The
            // description line is left out when it is blank.
            var sb = new StringBuilder();
            // Assign a stable marker id to the section heading up front.
            string sectionId = SectionNode.NewId();
            sb.Append("## ").Append(ReminderTitle).Append(" {#").Append(sectionId).AppendLine("}");
            if (!string.IsNullOrWhiteSpace(Description))
                sb.AppendLine(Description);
            sb.AppendLine(BuildReminderToken());
            sb.AppendLine("---");
            return sb.ToString();
        }

        // Builds just the [@time date] token string (without section heading)
        public string BuildReminderToken()
        {
            // Examples: "15:30" weekly on Friday gives "[@15:30 weekly fri]". One-time "3:45 pm"
            // with date "22/4" gives "[@3:45 pm 22/4]", and with the date blank just "[@3:45 pm]".
            // Time and date are copied as typed after trimming, not normalised.
            var sb = new StringBuilder();
            sb.Append("[@");
            sb.Append(TimeRaw);
            switch (RecurrenceTag)
            {
                case "daily":   sb.Append(" daily");                     break;
                case "weekly":  sb.Append(" weekly "); sb.Append(WeekDayTag); break;
                case "monthly": sb.Append(" monthly "); sb.Append(MonthDayTag); break;
                // Also catches any unexpected tag; this is the only branch that reads DateRaw.
                default:        // "none" — append the explicit date
                    if (!string.IsNullOrWhiteSpace(DateRaw)) { sb.Append(' '); sb.Append(DateRaw); }
                    break;
            }
            sb.Append(']');
            return sb.ToString();
        }

        // ── Recurrence helpers ────────────────────────────────────
        private string RecurrenceTag =>
            (_repeatCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "none";
        /// <summary>
        /// Each helper falls back to its combo's first tag ("none", "mon" or "1") when no item is
        /// selected, so the token always receives a value.
        /// </summary>
        private string WeekDayTag =>
            (_weekDayCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "mon";
        private string MonthDayTag =>
            (_monthDayCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "1";

        /// <summary>
        /// Runs on every repeat change. The date column shows only for one-time reminders and each
        /// picker only in its own mode, so switching back to "One time only" hides both pickers.
        /// </summary>
        private void UpdateRecurrenceVisibility()
        {
            string tag = RecurrenceTag;
            _dateWrap.Visibility      = tag == "none"    ? Visibility.Visible   : Visibility.Collapsed;
            _weekDayWrap.Visibility   = tag == "weekly"  ? Visibility.Visible   : Visibility.Collapsed;
            _monthDayWrap.Visibility  = tag == "monthly" ? Visibility.Visible   : Visibility.Collapsed;
        }

        /// <summary>
        /// Shared styling for the three recurrence combos; callers set the margins.
        /// </summary>
        private static ComboBox MakeRecurrenceCombo() => new ComboBox
        {
            Background      = Theme.BgPanel,
            Foreground      = Theme.FgDefault,
            BorderBrush     = Theme.Border,
            BorderThickness = new Thickness(1),
            Padding         = new Thickness(6, 4, 6, 4),
            FontSize        = 12
        };

        private static ComboBoxItem MakeComboItem(string display, string tag,
            System.Windows.Media.SolidColorBrush fg) => new ComboBoxItem
        {
            Content    = display,
            Tag        = tag,
            Foreground = fg,
            Background = Theme.BgPanel
        };

        /// <summary>
        /// Tries the explicit 24-hour and 12-hour patterns, with or without a space before the
        /// designator, under the invariant culture. It then falls back to a general invariant
        /// parse. It only validates: the stored text stays exactly what the user typed.
        /// </summary>
        private static bool IsValidTime(string input)
        {
            var s = input.Trim();
            if (s.Length == 0) return false;
            string[] exact = { "H:mm", "HH:mm", "h:mm tt", "h:mmtt", "hh:mm tt", "hh:mmtt" };
            if (TimeOnly.TryParseExact(s, exact,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out _))
                return true;
            return TimeOnly.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out _);
        }

        private bool IsValidDate(string input)
        {
            // Needs exactly one slash with an integer on each side: "22/4" passes this step, while
            // "22/4/25" or "22-4" fail.
            var parts = input.Trim().Split('/');
            if (parts.Length != 2) return false;
            if (!int.TryParse(parts[0], out int a)) return false;
            if (!int.TryParse(parts[1], out int b)) return false;

            int day, month;
            // Example: "4/22" in month-first order gives month 4, day 22. In day-first order it
            // gives day 4, month 22 and fails the month check.
            if (_ukDateFormat) { day = a; month = b; }
            else               { month = a; day = b; }

            if (month < 1 || month > 12) return false;
            if (day < 1 || day > 31)     return false;

            // Building the date in the current year rejects days the month lacks, such as 31
            // April, or 29 February outside a leap year.
            try { new DateTime(DateTime.Today.Year, month, day); return true; }
            catch { return false; }
        }
    }
}
