/*
 * Computes progress-bar values for a waiting TV item from its per-season episode lists: the
 * episode total, gradient stop lists for the whole show and for each season, slider positions and
 * integer percentages. Each episode contributes a pair of stops, positive when watched (over == 1)
 * and negated otherwise. A trailing 1 or -1 follows, matching the sign of the last stop. The three
 * count properties are plain data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;

namespace DalroTia.Resources.UserControls.MyLibrary.ViewModels;

public class WatchingCountModel
{
    public int total_update_count { get; set; }

    public int watching_upload_count { get; set; }

    public int waiting_update_count { get; set; }
    
    public static void Episode_progress_listUpdate(MTDetailWaitingModel itemTv)
    {
        // With a null episode_progress_list, SliderMax becomes 0 and the rest of the method is
        // skipped.
        itemTv.SliderMax = itemTv.episode_progress_list?.Sum(x=>x.episode_list.Count) ?? 0;
        if (itemTv.episode_progress_list?.Count > 0)
        {
            EpisodeItem? last_over_item = null;

            // Each episode's share of the whole-show bar. For example, seasons of 3 and 2 episodes
            // give SliderMax 5 and a step of 0.2, while the first season's own step is 1/3.
            var progress_OneNodeValue = 1d / itemTv.SliderMax;
            var progress_allNodeValue = 0d;
            var gradientStops = new List<double>();

            foreach (var season in itemTv.episode_progress_list)
            {
                var progress_OneEpisodeValue = 1d / season.episode_list.Count;
                var progress_allEpisodeValue = 0d;
                var episodeGradientStops = new List<double>();
                foreach (var episode in season.episode_list)
                {
                    if (episode.over == 1)
                    {
                        // A watched episode adds its start and end positions as positive values.
                        episodeGradientStops.Add(progress_allEpisodeValue);
                        episodeGradientStops.Add(progress_allEpisodeValue += progress_OneEpisodeValue);

                        gradientStops.Add(progress_allNodeValue);
                        gradientStops.Add(progress_allNodeValue += progress_OneNodeValue);

                        last_over_item = episode;
                    }
                    else
                    {
                        // An unwatched episode adds the same positions negated. For a season of
                        // watched, unwatched, watched episodes this gives 0, 1/3, -1/3, -2/3, 2/3,
                        // 1, then a trailing 1.
                        episodeGradientStops.Add(-progress_allEpisodeValue);
                        episodeGradientStops.Add(-(progress_allEpisodeValue += progress_OneEpisodeValue));

                        gradientStops.Add(-progress_allNodeValue);
                        gradientStops.Add(-(progress_allNodeValue += progress_OneNodeValue));
                    }
                }
                var lastValue = episodeGradientStops.LastOrDefault();
                if (lastValue > 0)
                {
                    episodeGradientStops.Add(1);
                }
                else
                {
                    episodeGradientStops.Add(-1);
                }
                season.GradientStops = episodeGradientStops;
                season.SliderValue = 0;
                var stop_season_item = season.episode_list.LastOrDefault(x => x.over == 1);
                if (stop_season_item != null)
                {
                    // For example, if the last watched episode sits at index 2, SliderValue is 3.
                    season.SliderValue = season.episode_list.IndexOf(stop_season_item) + 1; //从第0集开始,会比实际值少一
                }
                // For example, 3 of 4 episodes gives 75; the result is truncated toward zero.
                season.Percentage = (int)(season.SliderValue * 100 / season.episode_list.Count());
            }
            var lastStop = gradientStops.LastOrDefault();
            if (lastStop > 0)
            {
                gradientStops.Add(1);
            }
            else
            {
                gradientStops.Add(-1);
            }
            itemTv.GradientStops = gradientStops;


            // Keeps a last_episode supplied by the item; only when it is null does the last
            // watched episode found above take its place.
            itemTv.last_episode ??= last_over_item;
            itemTv.SliderValue = 0;
            if (itemTv.last_episode is not null)
            {
                // Counts the episodes before last_episode, including that episode itself only if
                // it is watched. For example, with last_episode S2E3 unwatched, this counts all of
                // season 1 plus S2E1 and S2E2.
                itemTv.SliderValue = itemTv.episode_progress_list.Sum(x => x.episode_list.Where(
                        y => y.season < itemTv.last_episode.season ||
                             y.season == itemTv.last_episode.season &&
                             ((y.episode < itemTv.last_episode.episode &&
                              itemTv.last_episode.over == 0) ||
                              (y.episode <= itemTv.last_episode.episode &&
                              itemTv.last_episode.over == 1))).Count());
            }
            // An integer percentage of the whole show, truncated.
            itemTv.Percentage = (int)(itemTv.SliderValue * 100 / itemTv.SliderMax);
        }
    }
}
