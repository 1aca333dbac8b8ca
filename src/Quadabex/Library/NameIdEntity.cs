namespace Quadabex.Library
{
    /// <summary>
    /// A name with its id.
    /// </summary>
    public class NameIdEntity : IStoreBaseEntity
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }
}
