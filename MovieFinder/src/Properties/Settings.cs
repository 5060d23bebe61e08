/*
 * Supplies the parameterless Settings constructor that the synchronized default instance calls.
 */
namespace MovieFinder.Properties
{
    internal sealed partial class Settings
    {
      public Settings()
      {
      }
    }

}
