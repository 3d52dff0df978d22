// Stand-in for Prism.DryIoc's XAML namespace mapping (package not served here): prism:PrismApplication.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.DryIoc")]
