/*
 * Data shapes for actor records and an actor's detail page. ActorModel holds one person's profile
 * fields and inherits SkeletonScreenModel. ActorDetailModel groups one such actor with two lists
 * of MTDetailModel entries and a numeric total.
 */
namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 演员的库
    /// </summary>
    public class ActorModel : SkeletonScreenModel
    {
        public int actor_id { get; set; }
        public string type { get; set; }
        public string role { get; set; }
        public int display_order { get; set; }
        public string avatar { get; set; }
        public string name { get; set; }
        public string nick_name { get; set; }
        public string birth_name { get; set; }
        public string imdb_id { get; set; }
        public string desc { get; set; }
        public string born { get; set; }
        public string height { get; set; }
        public string job { get; set; }
        public int id { get; set; }
        public int weight_movie { get; set; }
        public int weight_tv { get; set; }
        public string imdb_link { get; set; }

    }

    /// <summary>
    /// Bundles one actor with the movie and tv lists. None of the four properties has an
    /// initializer, so each reference member stays null unless the data fills it.
    /// </summary>
    public class ActorDetailModel
    {
        public ActorModel actor { get; set; }
        public List<MTDetailModel> movie { get; set; }
        public List<MTDetailModel> tv { get; set; }
        public double total { get; set; }
    }
}
