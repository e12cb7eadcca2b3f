using System;

namespace StopList
{
    /// <summary>
    /// Значения, вшитые в сборку
    /// </summary>
    internal static class EmbeddedPluginConfig
    {
        /// <summary>
        /// Срок встроенной лицензии (используется, если license.json нет или он повреждён)
        /// </summary>
        public static readonly DateTime FallbackLicenseExpiration = new DateTime(2026, 12, 31);
    }
}
