// Stand-in for System.Speech's SpeechSynthesizer, which works on Windows only: it has only what the
// program's Messenger calls and hands the text to espeak-ng (Debian's package espeak-ng), which does
// the speaking. Where espeak-ng is not installed it stays Ready and nothing is spoken.
using System.Diagnostics;
using System.Globalization;

namespace System.Speech.Synthesis;

public enum VoiceGender { NotSet, Male, Female, Neutral }

public enum VoiceAge { NotSet, Child, Teen, Adult, Senior }

public enum SynthesizerState { Ready, Speaking, Paused }

public sealed class SpeechSynthesizer
{
    private readonly object gate = new();
    private Process? speaking;
    private string voice = "en";

    /// <summary>
    /// From -10 (slowest) to 10 (fastest); 0 is espeak-ng's own 175 words per minute.
    /// </summary>
    public int Rate { get; set; }

    public SynthesizerState State
    {
        get
        {
            lock (gate)
                return speaking != null && !speaking.HasExited ? SynthesizerState.Speaking : SynthesizerState.Ready;
        }
    }

    public void SelectVoiceByHints(VoiceGender gender, VoiceAge age, int voiceAlternate, CultureInfo? culture)
    {
        voice = culture?.TwoLetterISOLanguageName == "de" ? "de" : "en";
    }

    public void SetOutputToDefaultAudioDevice()
    {
        // espeak-ng speaks to the default audio device by itself.
    }

    public void Speak(string textToSpeak)
    {
        Start(textToSpeak)?.WaitForExit();
    }

    public void SpeakAsync(string textToSpeak)
    {
        Start(textToSpeak);
    }

    public void SpeakAsyncCancelAll()
    {
        lock (gate)
        {
            try { speaking?.Kill(); } catch (InvalidOperationException) { }
            speaking = null;
        }
    }

    private Process? Start(string text)
    {
        var startInfo = new ProcessStartInfo("espeak-ng")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        startInfo.ArgumentList.Add("-v");
        startInfo.ArgumentList.Add(voice);
        startInfo.ArgumentList.Add("-s");
        startInfo.ArgumentList.Add(Math.Clamp(175 + Rate * 25, 80, 450).ToString(CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add(text);

        lock (gate)
        {
            try
            {
                speaking = Process.Start(startInfo);
            }
            catch (ComponentModel.Win32Exception)
            {
                // espeak-ng is not installed: nothing is spoken.
                return null;
            }

            // What espeak-ng prints (ALSA errors where there is no sound card) is read and dropped.
            speaking?.BeginOutputReadLine();
            speaking?.BeginErrorReadLine();
            return speaking;
        }
    }
}
