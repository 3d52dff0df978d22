// Stand-in for Prism.Wpf's XAML namespace mapping (package not served here): prism: in XAML names
// the region and view-model-locator attached properties and the dialog window.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Regions")]
[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Mvvm")]
[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Services.Dialogs")]
