/*
 * Gives callers one shared instance, built by the static field initializer, that lists the ribbon
 * tabs to hide.
 */
namespace SystemUtilities
{
    public class FunctionalityManager
    {
        private FunctionalityManager()
        {
        }

        public static FunctionalityManager Current
        {
            get
            {
                return current;
            }
        }

        /// <summary>
        /// Each read returns a new array, so a caller changing it does not change later results.
        /// </summary>
        public string[] ExcludedTabs
        {
            get
            {
                // Names of the ribbon tabs that should be hidden
                return new[] { "ribbonTabDownload" };
            }
        }

        private static FunctionalityManager current = new FunctionalityManager();
    }
}
