// Stand-in for wyDay TurboActivate, the licence library: it knows no product key and refuses
// every activation query. Only the members the program calls are here.
using System;

namespace wyDay.TurboActivate
{
    /// <summary>
    /// Thrown for every request the stand-in cannot answer.
    /// </summary>
    public class TurboActivateException : Exception
    {
        public TurboActivateException(string message) : base(message) { }
    }

    /// <summary>
    /// The licence library's entry points: no key is ever valid here.
    /// </summary>
    public static class TurboActivate
    {
        public static string VersionGUID { get; set; }

        public static bool IsProductKeyValid()
        {
            return false;
        }

        public static void Deactivate(bool eraseProductKey)
        {
            throw new TurboActivateException("The product key is not activated.");
        }

        public static string GetFeatureValue(string featureName)
        {
            throw new TurboActivateException("The product key is not activated.");
        }
    }
}
