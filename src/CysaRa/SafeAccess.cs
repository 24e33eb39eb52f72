using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace CysaRa
{
    // A little way to ask Valheim's code for things by name without putting
    // the whole mod in danger if Valheim renamed one of them overnight.
    //
    // Every lookup is checked and passed back, or null where the member is
    // gone or has changed shape. Each missing member is reported once in the
    // log, saying what was looked for and why it could not be used, and
    // whatever the mod used it for stays off.
    internal static class SafeAccess
    {
        // A field on the class, found by name. Null where there isn't one,
        // where it is shared by the class, or where it holds another type.
        internal static AccessTools.FieldRef<T, F> FieldRef<T, F>(string name)
        {
            // Any failure while looking the field up or building the accessor is logged once and
            // gives null, so a missing field never throws into the caller.
            try
            {
                FieldInfo field = AccessTools.Field(typeof(T), name);
                if (field == null) { StandDown(typeof(T), name, "field", "is not there any more"); return null; }
                if (field.IsStatic) { StandDown(typeof(T), name, "field", "belongs to the class itself now instead of each one"); return null; }
                // An exact type match or any type F can hold is accepted. With F as object, every
                // field type passes.
                if (field.FieldType != typeof(F) && !typeof(F).IsAssignableFrom(field.FieldType))
                { StandDown(typeof(T), name, "field", "holds a " + field.FieldType.Name + " now instead of a " + typeof(F).Name); return null; }
                // This is reached only once the field exists, belongs to each instance and fits F.
                return AccessTools.FieldRefAccess<T, F>(field);
            }
            catch (Exception ex) { StandDown(typeof(T), name, "field", "could not be read: " + ex.Message); return null; }
        }

        // The same thing for the part of the class itself instead of the
        // part of it each one has.
        internal static AccessTools.FieldRef<F> StaticFieldRef<F>(Type type, string name)
        {
            // A null type gives null without a log line, since there is no class to name in the
            // warning.
            if (type == null) { return null; }
            try
            {
                FieldInfo field = AccessTools.Field(type, name);
                if (field == null) { StandDown(type, name, "shared field", "is not there any more"); return null; }
                if (!field.IsStatic) { StandDown(type, name, "shared field", "belongs to each one now instead of the class itself"); return null; }
                if (field.FieldType != typeof(F) && !typeof(F).IsAssignableFrom(field.FieldType))
                { StandDown(type, name, "shared field", "holds a " + field.FieldType.Name + " now instead of a " + typeof(F).Name); return null; }
                return AccessTools.StaticFieldRefAccess<F>(field);
            }
            catch (Exception ex) { StandDown(type, name, "shared field", "could not be read: " + ex.Message); return null; }
        }

        // A method on the class by name, as a delegate you can call the usual
        // way, or null where there isn't one.
        internal static T Call<T>(Type type, string name) where T : Delegate
        {
            // A null parameter list makes the lookup go by name alone, so it suits methods with a
            // single overload.
            return Call<T>(type, name, null);
        }

        internal static T Call<T>(Type type, string name, params Type[] parameters) where T : Delegate
        {
            if (type == null) { return null; }
            try
            {
                // With parameter types given, only the overload with exactly those types is found.
                MethodInfo method = parameters == null
                    ? AccessTools.Method(type, name)
                    : AccessTools.Method(type, name, parameters);
                if (method == null) { StandDown(type, name, "method", "is not there any more"); return null; }
                return AccessTools.MethodDelegate<T>(method);
            }
            catch (Exception ex) { StandDown(type, name, "method", "could not be used: " + ex.Message); return null; }
        }

        // The same, but for a static method that belongs to another mod.
        internal static T ModCall<T>(Type type, string name, string mod, params Type[] parameters) where T : Delegate
        {
            if (type == null) { return null; }
            try
            {
                MethodInfo method = parameters == null
                    ? AccessTools.Method(type, name)
                    : AccessTools.Method(type, name, parameters);
                // A method that belongs to each instance is reported as missing too, because only
                // a shared method can be called without an instance here.
                if (method == null || !method.IsStatic)
                { ModStandDown(type, name, mod, "is not there any more"); return null; }
                return AccessTools.MethodDelegate<T>(method);
            }
            catch (Exception ex) { ModStandDown(type, name, mod, "could not be used: " + ex.Message); return null; }
        }

        // Same as StandDown, but says the method belongs to another mod, so a
        // plain Valheim update isn't the only possible reading of the log line.
        private static void ModStandDown(Type type, string name, string mod, string what)
        {
            // The full name is used here, so a class in another mod doesn't share a report key
            // with a Valheim class that has the same short name.
            string owner = type != null ? type.FullName : null;
            if (owner == null) { owner = "another mod"; }
            string key = owner + "." + name;
            // Reported is shared with StandDown and may be reached from several threads, hence the
            // lock. The key has no kind in it, so a field and a method with the same name on one
            // class are reported only once between them.
            lock (Reported) { if (!Reported.Add(key)) { return; } }
            ManualLogSource log = Plugin.Log;
            // The key is already recorded at this point, so a warning dropped for want of a log is
            // not tried again later.
            if (log == null) { return; }
            log.LogWarning("CysaRa looked for the " + name + " method on " + owner + "," +
                " which belongs to " + (mod ?? "another mod") + ", and it " + what + "," +
                " most likely because that mod changed it. CysaRa keeps its hands off whatever that mod owns rather than guess.");
        }

        // The getter or setter behind a property, or null where there isn't one.
        internal static MethodInfo Getter(Type type, string name)
        {
            return PropertyPart(type, name, false);
        }

        internal static MethodInfo Setter(Type type, string name)
        {
            return PropertyPart(type, name, true);
        }

        /// <summary>
        /// When wanted is true the setter is fetched, otherwise the getter. Non-public accessors
        /// count as well.
        /// </summary>
        private static MethodInfo PropertyPart(Type type, string name, bool wanted)
        {
            if (type == null) { return null; }
            try
            {
                PropertyInfo property = AccessTools.Property(type, name);
                // A missing property and a property without the wanted accessor both end up as
                // null and are reported the same way.
                MethodInfo part = wanted ? property?.GetSetMethod(true) : property?.GetGetMethod(true);
                if (part == null) { StandDown(type, name, "property", "is not there any more"); return null; }
                return part;
            }
            catch (Exception ex) { StandDown(type, name, "property", "could not be read: " + ex.Message); return null; }
        }

        private static void StandDown(Type type, string name, string kind, string what)
        {
            // Only the short name goes into the key and the message, unlike ModStandDown.
            string owner = type != null ? type.Name : null;
            if (owner == null) { owner = "a Valheim class"; }
            string key = owner + "." + name;
            lock (Reported) { if (!Reported.Add(key)) { return; } }
            ManualLogSource log = Plugin.Log;
            if (log == null) { return; }
            log.LogWarning("CysaRa looked for the " + name + " " + kind + " on Valheim's " + owner +
                " and it " + what + "," +
                " most likely because a Valheim update changed it. Whatever CysaRa used" +
                " it for stays off until the mod catches up. Nothing else in the mod is affected.");
        }

        /// <summary>
        /// This grows by one entry per distinct owner and member name, and is never cleared during
        /// a run.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>();
    }
}
