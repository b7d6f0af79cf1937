namespace NexJot.Models;

/// <summary>
/// Represents a single inline element parsed from a note's text.
/// For InternalLink, a note file name can override the current note
/// (e.g. "MESSAGES/Systems old code")
/// </summary>
public class InlineElement
{
    /// <summary>
    /// Type decides which members apply. The Anchor fields and IsIdBased are meaningful only for
    /// InternalLink, while Target carries the URI for the other link kinds and the anchor for
    /// internal ones.
    /// </summary>
    public InlineType Type { get; set; }

    /// <summary>Display text (e.g. "GOOGLE" or the raw text for BareLink).</summary>
    public string Text { get; set; } = "";

    /// <summary>Full URI target for External/Network / BareLink, OR section/id anchor for Internal.</summary>
    public string? Target { get; set; }

    /// <summary>
    /// For InternalLink: the target note file name (without path). Null means use current note.
    /// </summary>
    public string? AnchorSubRoot { get; set; }

    /// <summary>
    /// For InternalLink: the section name or id to scroll to. Null means scroll to top.
    /// </summary>
    public string? AnchorSection { get; set; }

    /// <summary>
    /// For InternalLink: the name or id one level below AnchorSection.
    /// </summary>
    public string? AnchorSubsect { get; set; }

    /// <summary>
    /// Whether AnchorSection is an #id (true) or a section name (false).
    /// Only relevant when AnchorSection is not null.
    /// </summary>
    public bool IsIdBased { get; set; }
}
