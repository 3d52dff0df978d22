/*
 * Enumerates the event kinds Meta, Cues, Done and Failed as named constants.
 */
namespace DalroTia.Resources.Helper
{
    internal enum SrtTranslateEventKind
    {
        Meta,
        Cues,
        Done,
        Failed
    }
}
