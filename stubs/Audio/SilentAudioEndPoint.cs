// Stand-in for the Windows audio device (microphone and speaker): no Windows audio package is served
// here, so the call's audio end point is silent. Pausing and resuming only keep its state.
using System.Threading.Tasks;
using SIPSorceryMedia.Abstractions;

namespace NorraTor.Audio;

public class SilentAudioEndPoint : IAudioEndPoint
{
    public bool IsPaused { get; private set; }

    public Task PauseAudio()
    {
        IsPaused = true;
        return Task.CompletedTask;
    }

    public Task ResumeAudio()
    {
        IsPaused = false;
        return Task.CompletedTask;
    }
}
