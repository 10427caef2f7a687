/*
 * Project entry type that adds nothing to GroupItem beyond passing the group name.
 */
namespace ZalvaTia.MapSky.Controls
{
    public class ProjectItem : GroupItem
    {
        public ProjectItem(string groupName) : base(groupName)
        {
        }
    }
}
