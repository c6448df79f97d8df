using TorneTor.Types;
using System;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;

namespace TorneTor
{
    /// <summary>
    /// Loads the settings embedded in the assembly as the resource "TorneTor.settings.json". Each
    /// instance reads and deserializes the resource again.
    /// </summary>
    class AppSettings
    {
        SettingsJSON settings;

        public AppSettings()
        {
            // Any failure here, such as a missing resource or bad JSON, is only logged. The
            // settings then stay null, and callers must handle that.
            try
            {
                Assembly _assembly = Assembly.GetExecutingAssembly();
                // The name must match the default namespace plus the embedded file name, or
                // GetManifestResourceStream returns null.
                string resourceName = "TorneTor.settings.json";

                using (Stream stream = _assembly.GetManifestResourceStream(resourceName))
                using (StreamReader reader = new StreamReader(stream))
                {
                    string contents = reader.ReadToEnd();
                    // Deserialize using JavaScriptSerializer
                    JavaScriptSerializer serializer = new JavaScriptSerializer();

                    settings = serializer.Deserialize<SettingsJSON>(
                        contents
                    );
                }
            }
            catch (Exception err)
            {
                Logger.Error(
                    "Unable to get settings file",
                    err
                );
            }
        }

        /// <summary>
        /// May return null when loading failed in the constructor.
        /// </summary>
        public SettingsJSON getCurrentSettings()
        {
            return settings;
        }
    }
}
