/*
 * Builds version strings from a fixed build stamp and a settable static build number. Version
 * joins the two with a dot, Build adds a prefix, and FullName puts the product name in front.
 */
using System;

namespace DataIO
{
    public static class AppVersion
    {
		public static readonly string NAME = "Vellevel (C) Enhanced Walk-Forward Optimizer Professional";
		public static readonly string SHORTNAME = "WalkForwardOptimizer";
        public static readonly string BUILD_DATE = "20200203";

        public static int BUILD_VERSION = 2;

        public static string Version => $"{BUILD_DATE}.{BUILD_VERSION}";

        public static string Build => $"build_{BUILD_DATE}.{BUILD_VERSION}";

        public static string FullName => $"{NAME} - {Version}";
    }
}
