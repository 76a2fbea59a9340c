/*
 * Message categories from error to debug, with Unknown as the zero default.
 */
namespace Oblevan
{
    public enum MessageType
    {
        Unknown = 0,
        Error,
        Warning,
        Information,
        Status,
        Debug
    }
}
