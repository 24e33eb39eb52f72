using System.Reflection;

namespace CysaRa.Api
{
    /// <summary>
    /// Text for add-on settings and the admin page, given the way display text is
    /// everywhere else in this mod.
    /// </summary>
    public static class TextApi
    {
        /// <summary>
        /// Adds translations embedded in the add-on's assembly under the given
        /// resource prefix. Returns 0 when no add-on is registered.
        /// </summary>
        public static int AddTranslations(Assembly from, string resourcePrefix)
            => MidgardApi.Active ? Loc.AddFrom(from, resourcePrefix) : 0;

        /// <summary>The translation of a token in the current language.</summary>
        public static string T(string key, params object[] args) => Loc.T(key, args);
        /// <summary>
        /// Works with no add-on registered, like T.
        /// </summary>
        public static string Token(string key) => Loc.Token(key);
        /// <summary>
        /// The language currently in use, as Loc reports it.
        /// </summary>
        public static string Current() => Loc.Current();
    }
}
