/*
 * Lists the four dialog kinds; Info is the zero default.
 */
using System.Windows;

namespace NexJot
{
    public enum NexJotDialogKind
    {
        Info,
        Warning,
        Error,
        Question
    }
}
