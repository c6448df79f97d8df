/*
 * Reads the settings JSON embedded in the assembly and deserializes it into a SettingsJSON when an
 * instance is constructed, and getCurrentSettings returns that object. Every failure is logged and
 * leaves the settings null, which Executer and SentryClient check for.
 */
using System.Web.Script.Serialization;
using System.IO;
using System.Reflection;
using TorneTor.Types;

namespace TorneTor
{
    class AppSettings
    {

        SettingsJSON settings;
        public AppSettings()
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                string resourceName = "TorneTor.settings.json";
                // A missing resource yields a null stream, and the reader's constructor then
                // throws into the catch below.
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                using (StreamReader reader = new StreamReader(stream))
                {
                    string rawJson = reader.ReadToEnd();
                    JavaScriptSerializer ser = new JavaScriptSerializer();
                    settings = ser.Deserialize<SettingsJSON>(rawJson);
                }
            }
            catch (System.Exception err)
            {
                Logger.Error("Unable to get settings file", err);
            }
        }

        public SettingsJSON getCurrentSettings()
        {
            return this.settings;
        }

    }
}
