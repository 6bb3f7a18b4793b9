/*
 * Reads the tool server port from the appSettings key McpPort, falling back to 52000 when the key
 * is missing, unparsable, outside 1 to 65535, or the configuration read throws.
 */
using System;
using System.Configuration;

namespace ExcelAiAddin.Config
{
    /// <summary>
    /// Loads application configuration.
    /// Settings are stored in ExcelAiAddin.dll.config (deployed alongside the DLL).
    /// </summary>
    public static class SettingsManager
    {
        /// <summary>
        /// Load the MCP port from configuration with sensible defaults.
        /// </summary>
        public static int LoadPort()
        {
            try
            {
                string portStr = ConfigurationManager.AppSettings["McpPort"];
                // Zero, negative values and anything from 65536 up fail this check, so "70000"
                // yields the default.
                if (int.TryParse(portStr, out int port) && port > 0 && port < 65536)
                    return port;
            }
            catch (Exception ex)
            {
                Utils.LogManager.Warn("Failed to load port from config: " + ex.Message);
            }
            return 52000;
        }
    }
}
