/*
 * Adds to MTDetailModel what a watch-plan row needs: the last episode and per-season progress from
 * the server, plus values for the progress bar. Every property notifies bound views through
 * SetProperty, and only when a value really changes, so replacing a list or a number redraws the
 * row.
 */
using System.Collections.Generic;

namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 观看计划中的影视项，带每季的观看进度。
    /// SliderMax, SliderValue, Percentage and GradientStops are worked out on the client from
    /// episode_progress_list (WatchingCountModel.Episode_progress_listUpdate).
    /// </summary>
    public class MTDetailWaitingModel : MTDetailModel
    {
        private EpisodeItem _last_episode;
        private List<SeasonProgressModel> _episode_progress_list;
        /// <summary>
        /// SliderValue counts watched episodes out of the SliderMax total across all seasons, so it
        /// stays within 0 to SliderMax. For example, 6 watched out of 24 episodes.
        /// </summary>
        private int _sliderMax;
        private int _sliderValue;
        private int _percentage;
        /// <summary>
        /// The whole list must be replaced to raise change notification, because changing items
        /// inside the same list does not go through SetProperty.
        /// </summary>
        private List<double> _gradientStops;
        /// <summary>
        /// This flag belongs to one row, so a single entry can show as busy while the others in the
        /// list stay as they are.
        /// </summary>
        private bool _isLoading;

        /// <summary>最后观看的一集。</summary>
        public EpisodeItem last_episode { get => _last_episode; set => SetProperty(ref _last_episode, value); }

        /// <summary>每季的观看进度。</summary>
        public List<SeasonProgressModel> episode_progress_list { get => _episode_progress_list; set => SetProperty(ref _episode_progress_list, value); }

        /// <summary>全部季的总集数。</summary>
        public int SliderMax { get => _sliderMax; set => SetProperty(ref _sliderMax, value); }

        /// <summary>已看完的集数。</summary>
        public int SliderValue { get => _sliderValue; set => SetProperty(ref _sliderValue, value); }

        /// <summary>观看进度百分比。</summary>
        public int Percentage { get => _percentage; set => SetProperty(ref _percentage, value); }

        /// <summary>进度条的渐变节点，负值表示未看的片段。</summary>
        public List<double> GradientStops { get => _gradientStops; set => SetProperty(ref _gradientStops, value); }

        /// <summary>正在提交观看进度。</summary>
        public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
    }
}
