namespace DalroTia.Resources.UserControls.VlcPlayer.ViewModels
{
    public enum TipType
    {
        /// <summary>
        /// None is 0, so it is the value of an unset TipType.
        /// </summary>
        None,
        Hoppy,
        Ending,
        Opening,
        Recommended
    }
}
