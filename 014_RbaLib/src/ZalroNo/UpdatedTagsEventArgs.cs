using System.Collections.Generic;

namespace ZalroNo
{
    /// <summary>
    /// Carries the tag items to add or update in the receipt log; the list is kept as passed, not
    /// copied.
    /// </summary>
    public class UpdatedTagsEventArgs : System.EventArgs
    {
        public List<TagsObject.TagItem> TagList; // tags to add or update in receipt log

        public UpdatedTagsEventArgs(List<TagsObject.TagItem> tagList)
        {
            TagList = tagList;
        }
    }

}
