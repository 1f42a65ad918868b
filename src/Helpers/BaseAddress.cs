using Microsoft.AspNetCore.Hosting;

namespace UsbEncoderBridgeAPI.Helpers
{
    public static class BaseAddress
    {
        // Base URL of the QUASAREN standalone server, from the setting StandaloneBase in appsettings.json
        public static string StandaloneBase(IWebHostEnvironment env)
        {
            // Configuration is rebuilt on every call. The environment-specific file is added last,
            // so its StandaloneBase wins; if neither file sets it, the result is null.
            return new ConfigurationBuilder()
                .SetBasePath(env.ContentRootPath)
                .AddJsonFile("appsettings.json", optional: true)
                .AddJsonFile($"appsettings.{env.EnvironmentName}.json", optional: true)
                .Build()["StandaloneBase"];
        }
    }
}
