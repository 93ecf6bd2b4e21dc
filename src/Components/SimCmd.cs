/*
 * Holds simulated command names; Sine is its only member.
 */
namespace SolmeLix.Components
{
    internal static class SimCmd
    {
        public const string Sine = "Sine";
    }
}
