/*
 * Records EULA acceptance as an acceptedEULA boolean in a JSON file, which phrcfg places under the
 * expanded %AppData% folder.
 */
using System;
using System.IO;
using SimpleJSON;

namespace CALTADEX.CALVORIX
{
    public static class EULA
    {
        public static string phrcfg()
        {
            return Path.Combine(Environment.ExpandEnvironmentVariables("%AppData%"), "phrcfg.json");
        }

        public static bool acceptedEULA()
        {
            try
            {
                JSONNode jv = JSON.Parse(File.ReadAllText(phrcfg()))["acceptedEULA"];
                // Only a readable file holding a JSON true counts; any read or parse failure means
                // not accepted.
                return jv.IsBoolean && jv.AsBool;
            }
            catch { return false; }
        }

        public static void acceptEULA(bool accept)
        {
            JSONObject obj = null;
            string cfg = phrcfg();
            try
            {
                // Other keys in the file are kept; a missing or unreadable file, or one that isn't
                // a JSON object, starts a new object.
                obj = JSON.Parse(File.ReadAllText(cfg)) as JSONObject;
            }
            catch { }
            if (obj == null) obj = new JSONObject();

            obj["acceptedEULA"] = accept;
            File.WriteAllText(cfg, obj.ToString());
        }
    }
}
