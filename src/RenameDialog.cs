/*
 * Builds a small modal text prompt in code and exposes the trimmed entry as Value. The label comes
 * from the caller or is derived from the title, and the text box starts with the default value.
 * The caller reads Value after ShowDialog returns true. Enter and the Create button accept only
 * non-blank text, while Escape and Cancel set DialogResult to false. WPF allows setting
 * DialogResult only on a window shown with ShowDialog, so the prompt must be opened that way.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NexJot;

/// <summary>Themed prompt for creating a new note, folder, or section.</summary>
public class RenameDialog : Window
{
    private readonly TextBox _input;

    /// <summary>
    /// Trimmed on every read, so "  notes  " yields "notes" and whitespace-only input yields an
    /// empty string.
    /// </summary>
    public string Value => _input.Text.Trim();

    public RenameDialog(string title, string defaultValue = "", string? labelText = null)
    {
        Title                 = title;
        Width                 = 360;
        SizeToContent         = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode            = ResizeMode.NoResize;
        Background            = (Brush)Application.Current.Resources["BgPanel"];

        var panel = new StackPanel { Margin = new Thickness(16) };

        var label = new TextBlock
        {
            Text       = labelText ?? DeriveLabel(title),
            Foreground = (Brush)Application.Current.Resources["FgDefault"],
            Margin     = new Thickness(0,0,0,6),
        };

        _input = new TextBox
        {
            Text            = defaultValue,
            Background      = (Brush)Application.Current.Resources["BgBase"],
            Foreground      = (Brush)Application.Current.Resources["FgDefault"],
            BorderBrush     = (Brush)Application.Current.Resources["Accent"],
            BorderThickness = new Thickness(1),
            Padding         = new Thickness(6,4,6,4),
            FontSize        = 13,
            Margin          = new Thickness(0,0,0,12),
        };
        _input.SelectAll();
        _input.KeyDown += (_, e) =>
        {
            // Enter is ignored while the trimmed text is empty, which leaves the dialog open.
            if (e.Key == Key.Enter && !string.IsNullOrWhiteSpace(Value)) DialogResult = true;
            if (e.Key == Key.Escape) DialogResult = false;
        };

        var btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

        var cancel = new Button
        {
            Content    = "Cancel",
            Padding    = new Thickness(16,4,16,4),
            Margin     = new Thickness(0,0,8,0),
            Style      = (Style)Application.Current.Resources["FlatButton"],
        };
        cancel.Click += (_, _) => DialogResult = false;

        var ok = new Button
        {
            Content    = "Create",
            Padding    = new Thickness(16,4,16,4),
            Background = (Brush)Application.Current.Resources["Accent"],
            Foreground = Brushes.White,
            Style      = (Style)Application.Current.Resources["FlatButton"],
        };
        // Uses the same blank check as Enter, so Create does nothing on empty or whitespace input.
        ok.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(Value)) DialogResult = true; };

        btnRow.Children.Add(cancel);
        btnRow.Children.Add(ok);

        panel.Children.Add(label);
        panel.Children.Add(_input);
        panel.Children.Add(btnRow);
        Content = panel;

        // Focus and selection are set once the window has loaded, so the default text starts
        // highlighted and typing replaces it.
        Loaded += (_, _) => { _input.Focus(); _input.SelectAll(); };
    }

    /// <summary>
    /// The title checks run in order, so a title containing both words, such as "New Folder
    /// Section", gives "Folder name:". Any other title gives the note label.
    /// </summary>
    private static string DeriveLabel(string title)
    {
        if (title.Contains("Folder", StringComparison.OrdinalIgnoreCase)) return "Folder name:";
        if (title.Contains("Section", StringComparison.OrdinalIgnoreCase)) return "Section name:";
        return "Note name:";
    }
}
