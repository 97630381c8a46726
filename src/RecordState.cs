/*
 * The recording engine's states. Start moves Idle to Recording, Pause and Resume switch between
 * Recording and Paused, Stop passes through Stopping, and every session ends back at Idle.
 */
namespace ScreenRec
{
    /// <summary>录制状态。</summary>
    internal enum RecordState
    {
        Idle,
        Recording,
        Paused,
        Stopping
    }
}
