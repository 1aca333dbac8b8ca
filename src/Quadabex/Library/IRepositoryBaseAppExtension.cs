namespace Quadabex.Library
{
    /// <summary>
    /// A repository that the app start-up asks for its schema script.
    /// </summary>
    public interface IRepositoryBaseAppExtension
    {
        /// <summary>
        /// Version 0 gives the create script; a later version gives its upgrade script, or an
        /// empty one when there is nothing to change.
        /// </summary>
        string SchemaScript(int dbVersion);
    }
}
