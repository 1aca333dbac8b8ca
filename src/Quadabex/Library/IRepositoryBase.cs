namespace Quadabex.Library
{
    /// <summary>
    /// Marks a repository over T; nothing is called through it.
    /// </summary>
    public interface IRepositoryBase<T> where T : IStoreBaseEntity
    {
    }
}
