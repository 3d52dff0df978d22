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
        Recommended,
        /// <summary>
        /// The intro was skipped to the user's own mark (start_type "my"), shown as the Opening
        /// tip; WholeStory is any other mark, shown as the Recommended tip.
        /// </summary>
        Remember = Opening,
        WholeStory = Recommended
    }
}
