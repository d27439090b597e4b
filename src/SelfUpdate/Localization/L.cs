using System;
using MediaBrowser.Controller.Configuration;

namespace SelfUpdate.Localization
{
    /// <summary>
    /// Picks the Romanian or English reading of a piece of the plugin's interface from the
    /// server's configured <c>UICulture</c>. An unset culture counts as Romanian.
    /// </summary>
    public static class L
    {
        private static Func<string?>? _culture;

        public static void Use(IServerConfigurationManager configuration)
            => _culture = () => configuration.Configuration?.UICulture;

        internal static void UseCulture(string? culture)
            => _culture = culture == null ? null : () => culture;

        /// <summary>True when the server is set up in Romanian - an empty setting meaning that.</summary>
        public static bool IsRomanian
        {
            get
            {
                string? culture;
                try
                {
                    culture = _culture?.Invoke();
                }
                catch (Exception)
                {
                    culture = null;
                }

                return string.IsNullOrWhiteSpace(culture) ||
                       culture.StartsWith("ro", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>The Romanian reading on a Romanian server, the English one otherwise.</summary>
        public static string T(string ro, string en) => IsRomanian ? ro : en;
    }
}
