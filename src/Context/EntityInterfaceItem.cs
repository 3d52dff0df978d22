/*
 * Holds one cached interface response per module together with its creation time. Rows are ordered
 * by Created, and a missing time on either side compares as equal.
 */
namespace DalroTia.Resources.Context
{
    public class EntityInterfaceItem : BaseEntity, IComparable<EntityInterfaceItem>
    {
        public string Module { get; set; }
        public string? Request { get; set; }
        public DateTime? Created { get; set; }
        /// <summary>
        /// Used by Max in the context to pick the newest row.
        /// </summary>
        public int CompareTo(EntityInterfaceItem? other)
        {
            if (this == other)
            {
                return 0;
            }
            if (other == null)
            {
                return 1;
            }
            if (Created == null)
            {
                return 0;
            }
            if (other.Created == null)
            {
                return 0;
            }
            return Created.Value.CompareTo(other.Created.Value);
        }
    }
}
