/*
 * Lets registered mods add starter kits to VaultPack from a JSON string, from a resource embedded
 * in their assembly, or from a bundle path. Each entry point first checks the guid against
 * MidgardApi.Registered, and on a refusal it returns false with a reason in problem.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using CysaRa.Content;

namespace CysaRa.Api
{
    // Starter kits added by registered mods.
    public static class KitApi
    {
        public static IReadOnlyList<string> Kits
        {
            get { return VaultPack.Kits; }
        }

        public static bool AddContent(string guid, string json, out string problem)
        {
            if (!Known(guid, out problem))
            {
                return false;
            }

            return VaultPack.AddKit(guid, json, out problem);
        }

        public static bool AddContentFrom(string guid, Assembly from, string resource, out string problem)
        {
            if (!Known(guid, out problem))
            {
                return false;
            }

            string json;
            try
            {
                // A null resource name becomes "", and a null assembly yields no stream, so both
                // reach the missing-resource message instead of throwing here.
                using (Stream stream = from != null ? from.GetManifestResourceStream(resource ?? "") : null)
                {
                    if (stream == null)
                    {
                        problem = "the add-on carries no resource called " + resource;
                        return false;
                    }

                    // The resource text is decoded as UTF-8.
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        json = reader.ReadToEnd();
                    }
                }
            }
            catch (Exception fault)
            {
                // Failures while reading the resource become a problem text. Only calls inside the
                // try are covered.
                problem = "the kit could not be read: " + fault.Message;
                return false;
            }

            return VaultPack.AddKit(guid, json, out problem);
        }

        public static bool AddBundle(string guid, string name, string path, out string problem)
        {
            if (!Known(guid, out problem))
            {
                return false;
            }

            return VaultPack.AddKitBundle(guid, name, path, out problem);
        }

        /// <summary>
        /// An exact, case-sensitive match against each registered guid. On success problem is "",
        /// never null.
        /// </summary>
        private static bool Known(string guid, out string problem)
        {
            problem = "";
            foreach (string owner in MidgardApi.Registered)
            {
                if (string.Equals(owner, guid, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            problem = "register with MidgardApi.Register before adding a kit";
            return false;
        }
    }
}
