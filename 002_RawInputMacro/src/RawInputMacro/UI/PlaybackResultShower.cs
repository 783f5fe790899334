/*
 * Carries a finished playback's result from the player's thread to the window: InvokePlaybackResult
 * posts ShowResult to the message loop, which hands the result to HandlePlaybackResult there.
 */
using RawInputMacro.Playback;

namespace RawInputMacro.UI;

public partial class MainForm
{
    private sealed class PlaybackResultShower
    {
        public MainForm Owner = null!;
        public PlaybackResult Result = null!;

        public void ShowResult() => Owner.HandlePlaybackResult(Result);
    }
}
