/*
 * Resolves the platform SQLite file helper from the Xamarin.Forms dependency service when
 * constructed and keeps it for derived classes; the public DatabaseHelper field starts as null.
 */
namespace Quadabex.Library.Mobile.Sqlite
{
    public class AppDatabase
    {



        #region File System

        public DatabaseHelper _dbHelper;

        /// <summary>
        ///     The sqlite platform file helper
        /// </summary>
        protected DeviceDependency.ISqlitHelper sqliteFileHelper;

        #endregion File System

        #region Constructors

        /// <summary>
        ///     Constructor
        /// </summary>
        public AppDatabase()
        {
            sqliteFileHelper = Xamarin.Forms.DependencyService.Get<DeviceDependency.ISqlitHelper>();
           
        }      
        #endregion Constructors

    }
}
