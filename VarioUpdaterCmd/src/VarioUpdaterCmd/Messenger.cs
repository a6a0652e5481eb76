/*
 * Sends user messages to the console and reads them aloud through a speech synthesizer. The
 * constructor picks German or English from the current culture, and the "--de" or "--en" arguments
 * override that choice. The chosen culture also decides the voice and the word spoken for decimal
 * points. Synchronous speech waits briefly for the synthesizer to become ready. Asynchronous
 * speech cancels any pending speech, so the newest message replaces it.
 */
using System.Globalization;
using System.Speech.Synthesis;
using System.Text.RegularExpressions;

namespace VarioUpdaterCmd;

internal class Messenger
{
    private readonly SpeechSynthesizer synthesizer = new SpeechSynthesizer();
    private readonly string versionSeparatorWord;

    internal Messenger(string[] args)
    {
        if (CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "de")
        {
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("de-DE");
        }
        else
        {
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("en-US");
        }

        // These checks run after the culture default so that a flag overrides it; if both flags
        // are given, "--de" wins.
        if (args.Contains("--de"))
        {
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("de-DE");
        }
        else if (args.Contains("--en"))
        {
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("en-US");
        }

        // Example: with English chosen, "1.4.7" is spoken as "1 point 4 point 7".
        versionSeparatorWord = CultureInfo.DefaultThreadCurrentUICulture?.TwoLetterISOLanguageName == "de" ? " Punkt " : " point ";

        synthesizer.SelectVoiceByHints(VoiceGender.Neutral, VoiceAge.NotSet, 0, CultureInfo.DefaultThreadCurrentUICulture);
        synthesizer.SetOutputToDefaultAudioDevice();
    }

    internal void Write(string message, params object[] args)
    {
        Console.Write(message, args);
    }

    internal void WriteLine(string message = "", params object[] args)
    {
        Console.WriteLine(message, args);
        // Each line is followed by an extra empty line.
        Console.WriteLine();
    }

    private void SetRateFor(string message)
    {
        // Any number directly followed by "%" makes the synthesizer speak faster, at rate 8 on its
        // -10 to 10 scale. Every other message uses normal rate 0.
        bool hasPercentages = Regex.Match(message, @"(\d+)%").Success;
        synthesizer.Rate = hasPercentages ? 8 : 0;
    }

    private string ForSpeech(string message)
    {
        // The lookarounds replace only dots between two digits, so sentence-ending periods stay as
        // they are.
        return Regex.Replace(message, @"(?<=\d)\.(?=\d)", versionSeparatorWord);
    }

    internal void Speak(string message, params object[] args)
    {
        SpeakFormatted(string.Format(CultureInfo.CurrentCulture, message, args).Trim(), true);
    }

    private void SpeakFormatted(string message, bool waitUntilReady)
    {
        message = ForSpeech(message);
        SetRateFor(message);
        // Speak blocks until the message has been spoken; the wait after it only polls the state.
        synthesizer.Speak(message);
        if (waitUntilReady)
        {
            WaitUntilReady();
        }
    }

    private void WaitUntilReady()
    {
        // Polls every 10 ms for at most 2 seconds and returns even if the synthesizer is still not
        // Ready.
        DateTime endTime = DateTime.UtcNow + TimeSpan.FromSeconds(2);

        while(synthesizer.State != SynthesizerState.Ready && DateTime.UtcNow < endTime)
        {
            Thread.Sleep(TimeSpan.FromMilliseconds(10));
        }
    }

    internal void WriteAndSpeak(string message, params object[] args)
    {
        Write(message, args);
        Speak(message, args);
    }

    internal void WriteAndSpeakLine(string message, params object[] args)
    {
        WriteLine(message, args);
        Speak(message, args);
    }

    internal void WriteAndSpeakLineFinal(string message, params object[] args)
    {
        WriteLine(message, args);
        // Unlike WriteAndSpeakLine, this does not wait for the synthesizer to become ready
        // afterwards.
        SpeakFormatted(string.Format(CultureInfo.CurrentCulture, message, args).Trim(), waitUntilReady: false);
    }

    internal bool IsSpeaking => synthesizer.State == SynthesizerState.Speaking;

    internal void SpeakAsync(string message, params object[] args)
    {
        message = ForSpeech(string.Format(CultureInfo.CurrentCulture, message, args).Trim());
        // Cancels any queued or running asynchronous speech, so the new message is not delayed
        // behind it.
        if (synthesizer.State != SynthesizerState.Ready)
        {
            synthesizer.SpeakAsyncCancelAll();
        }

        SetRateFor(message);
        synthesizer.SpeakAsync(message);
    }

    internal void WriteAndSpeakLineAsync(string message, params object[] args)
    {
        WriteLine(message, args);
        SpeakAsync(message, args);
    }

    internal void CancelSpeech()
    {
        if (synthesizer.State == SynthesizerState.Ready)
        {
            return;
        }

        synthesizer.SpeakAsyncCancelAll();
        // Cancellation completes asynchronously, so this waits, up to the 2-second limit, for the
        // synthesizer to return to Ready.
        WaitUntilReady();
    }
}
