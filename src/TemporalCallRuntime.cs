/*
 * Holds a process-wide music-blocking flag, volatile so writes are visible across threads.
 */
namespace TemporalCall
{
    internal static class TemporalCallRuntime
    {
        public static volatile bool BlockMusic = false;
    }
}
