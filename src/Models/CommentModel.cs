/*
 * Shapes for a comment thread. Each CommentModel carries its author, counters, text segments,
 * mentioned users, images and a list of nested replies of the same type. CommentLstModel wraps a
 * page of comments in an ObservableCollection, so added or removed comments update a bound list.
 * Only has_img, blocked, is_delete, support, support_status and HasParent raise change
 * notifications; changes to the other fields are not announced to bindings.
 */
using Prism.Mvvm;

namespace DalroTia.Resources.Models
{
    public class AtItem
    {
        public int uid { get; set; }
        public string username { get; set; }
    }

    public class CommentTxtItem
    {
        public string text { get; set; }
    }

    public class ImglistItem
    {
        public long id { get; set; }
        public int width { get; set; }
        public int height { get; set; }
        public int size { get; set; }
        public string url { get; set; }
        public string img_id { get; set; }
    }

    public class CommentModel : BindableBase
    {
        private int _has_img;
        private int _blocked;
        private int _is_delete;
        private int _support;
        private int _support_status;
        private bool _hasParent;

        public int comment_id { get; set; }
        public int mid { get; set; }
        public int box_type { get; set; }
        public int uid { get; set; }
        public int dateline { get; set; }
        public int update_time { get; set; }
        public int oppose { get; set; }
        public int reply { get; set; }
        public int baned { get; set; }
        public string username { get; set; }
        public string avatar { get; set; }
        public int ban { get; set; }
        /// <summary>
        /// Compares the author's uid with the signed-in user's uid. When UserInfo is null the
        /// lifted comparison is false, so nobody counts as the owner.
        /// </summary>
        public bool IsOwner => uid == App.GlobalVariable.UserInfo?.uid;

        public int has_img
        {
            get => _has_img;
            set => SetProperty(ref _has_img, value);
        }

        public int blocked
        {
            get => _blocked;
            set => SetProperty(ref _blocked, value);
        }

        public int is_delete
        {
            get => _is_delete;
            set => SetProperty(ref _is_delete, value);
        }

        public int support
        {
            get => _support;
            set => SetProperty(ref _support, value);
        }

        public int support_status
        {
            get => _support_status;
            set => SetProperty(ref _support_status, value);
        }
        /// <summary>
        /// Replies reuse CommentModel, so a thread can nest as deep as the data carries.
        /// </summary>
        public List<CommentModel> son_reply { get; set; }
        public List<AtItem> at { get; set; }
        public List<CommentTxtItem> comment { get; set; }
        public List<ImglistItem> img_list { get; set; }
        public bool HasParent
        {
            get => _hasParent;
            set => SetProperty(ref _hasParent, value);
        }

        public bool HasSon { get; set; }
        /// <summary>
        /// 5投票 1电影 2电视剧
        /// </summary>
        public int CommentType { get; set; }
        /// <summary>
        /// Starts false for every comment and, unlike the notifying properties above, raises no
        /// change event.
        /// </summary>
        public bool IsMark { get; set; } = false;
    }

    public class CommentLstModel
    {
        public System.Collections.ObjectModel.ObservableCollection<CommentModel> list { get; set; }
    }
}
