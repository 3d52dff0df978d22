using Prism.Mvvm;

namespace DalroTia.Resources.UserControls.VlcPlayer.ViewModels;

internal partial class PlayerViewModel : BindableBase
{
}
