/*
 * Pairs a display title with a value; both default to empty strings.
 */
namespace DalroTia.Resources.UserControls.Dialog.ViewModels
{
    internal class LibraryExportOption
    {
        public string Title { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
    }
}
