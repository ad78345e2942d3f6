/*
 * Defines one internal compile-time string constant, 1.0.
 */
namespace Ralnotra
{
    internal static class SurumBilgisi
    {
        /// <summary>
        /// Inlined into each caller at compile time.
        /// </summary>
        public const string Ad = "1.0";
    }
}
