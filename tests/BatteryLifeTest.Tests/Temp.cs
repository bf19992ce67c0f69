/*
 * Gives each test its own uniquely named folder under the system temp path and deletes it
 * afterwards, ignoring IO and access errors.
 */
using System;
using System.IO;

namespace BatteryLifeTest.Tests
{
    internal static class Temp
    {
        public static string Dir()
        {
            string d = Path.Combine(Path.GetTempPath(), "lifetest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static void Delete(string d)
        {
            try { Directory.Delete(d, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
