/*
 * Stores one named property value, kept unique by the context's upsert.
 */
namespace DalroTia.Resources.Context
{
    public class EntityRecordItem : BaseEntity
    {
        public string? Property { get; set; }
        public string? Value { get; set; }
    }
}
