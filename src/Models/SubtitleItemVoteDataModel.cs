
/*
 * One vote category: a numeric type, its total, and names in two forms.
 */
namespace DalroTia.Resources.Models
{
    public class SubtitleItemVoteDataModel 
    {
        public int type { get; set; }
        public int total { get; set; }
        public string type_name { get; set; }
        public string type_name_cn { get; set; }
    }
}
