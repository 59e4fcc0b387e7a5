using System.IO;
using System.Reflection;

namespace Peldador.Pdf.Tests
{
    // AppPaths.Initialize bir giriş derlemesi ister; test yalnız kullandığı yolu kendisi kurar.
    internal static class AppPathsForTests
    {
        public static void Set(string name, string value)
        {
            typeof(AppPaths).GetProperty(name, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);
        }
    }
}
