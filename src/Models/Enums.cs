/*
 * Named value sets for inline span styles, repeat intervals and link targets.
 */
namespace NexJot.Models
{
    public enum InlineType
    {
        Text,
        Bold,
        Underline,
        BoldUnderline,
        Reminder,
        InternalLink,
        ExternalLink,
        NetworkLink,
        Secret
    }

    public enum RecurrenceKind
    {
        /// <summary>
        /// Zero value, so a default RecurrenceKind is None.
        /// </summary>
        None,
        Daily,
        Weekly,
        Monthly
    }

    public enum LinkKind
    {
        Internal,
        External,
        Network
    }
}
