/*
 * Holds the resource attribute key for the deployment environment as a constant.
 */
namespace IF.Unity.APM.App
{
    internal static class LegacyResourceAttributes
    {
        public const string DeploymentEnvironment = "deployment.environment";
    }
}
