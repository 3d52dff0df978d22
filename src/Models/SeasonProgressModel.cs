/*
 * Holds one season's episodes plus the progress values worked out from them. season and
 * episode_list are plain fields, while the three bar properties notify through SetProperty, so
 * recalculating them redraws the bar.
 */
using Prism.Mvvm;
using System.Collections.Generic;

namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 一季的观看进度。SliderValue, Percentage and GradientStops are worked out on the client.
    /// </summary>
    public class SeasonProgressModel : BindableBase
    {
        /// <summary>
        /// Counts only episodes in episode_list, so it lies between 0 and episode_list.Count. For
        /// example, 3 of 10 episodes watched.
        /// </summary>
        private int _sliderValue;
        private int _percentage;
        private List<double> _gradientStops;

        /// <summary>季号。</summary>
        public int season { get; set; }

        /// <summary>本季的剧集列表。</summary>
        public List<EpisodeItem> episode_list { get; set; }

        /// <summary>本季已看完的集数。</summary>
        public int SliderValue { get => _sliderValue; set => SetProperty(ref _sliderValue, value); }

        /// <summary>本季观看进度百分比。</summary>
        public int Percentage { get => _percentage; set => SetProperty(ref _percentage, value); }

        /// <summary>进度条的渐变节点，负值表示未看的片段。</summary>
        public List<double> GradientStops { get => _gradientStops; set => SetProperty(ref _gradientStops, value); }
    }
}
