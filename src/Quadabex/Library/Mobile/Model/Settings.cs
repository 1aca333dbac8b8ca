namespace Quadabex.Library.Mobile.Model
{
    /// <summary>
    /// A named setting of the app, one row of tblSettings.
    /// </summary>
    public class Settings : IStoreBaseEntity
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Value { get; set; }
    }
}
