namespace Quadabex.Library
{
    /// <summary>
    /// A stored row with an integer Id, the key every repository reads and writes.
    /// </summary>
    public interface IStoreBaseEntity
    {
        int Id { get; set; }
    }
}
