/*
 * Defines relative route strings for the admin grid and environment endpoints.
 */
namespace IF.Unity.APM.App.Scripts
{
    public static class HttpAppRoutes
    {
        public const string AdminGrids = "admin/grids";
        public const string AdminEnvironments = "admin/environments";
    }
}
