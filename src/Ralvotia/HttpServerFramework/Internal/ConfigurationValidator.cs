/*
 * Checks server settings, throwing InvalidOperationException when MaxClients is below 1 or
 * MaxPostSize is negative; a MaxPostSize of zero is accepted.
 */
namespace Ralvotia.HttpServerFramework.Internal
{
    internal static class ConfigurationValidator
    {
        public static void ValidateAndTrhowExceptions(HttpServerConfiguration configuration)
        {
            if (configuration.MaxClients < 1)
            {
                throw new System.InvalidOperationException("MaxClients clients should be at least 1");
            }

            if (configuration.MaxPostSize < 0)
            {
                throw new System.InvalidOperationException("MaxPostSize must be non negative");
            }
        }
    }
}
