// Stand-in for the Plugin.Maui.Audio package, which no registry here serves: the speaker is a
// device, so a played sound prints one line naming its size instead.
namespace Plugin.Maui.Audio;

public interface IAudioPlayer : IDisposable
{
    event EventHandler PlaybackEnded;
    void Play();
}

public interface IAudioManager
{
    IAudioPlayer CreatePlayer(Stream audioStream);
}

public class AudioManager : IAudioManager
{
    public static IAudioManager Current { get; } = new AudioManager();

    public IAudioPlayer CreatePlayer(Stream audioStream) => new AudioPlayer(audioStream);

    class AudioPlayer(Stream audioStream) : IAudioPlayer
    {
        public event EventHandler? PlaybackEnded;

        public void Play()
        {
            using var ms = new MemoryStream();
            audioStream.CopyTo(ms);
            Console.WriteLine($"Sound: playing {ms.Length} bytes");
            PlaybackEnded?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose() => audioStream.Dispose();
    }
}
