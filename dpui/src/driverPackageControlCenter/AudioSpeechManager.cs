/*
 * Speaks a text aloud through the default audio device, using a voice for the requested culture.
 * It first enumerates the installed voices and logs each one. It keeps the requested culture only
 * if some voice reports exactly that culture name; otherwise it falls back to
 * CULTURE_NAME_FALLBACK. The prompt is then spoken on a new thread, so the call returns before
 * speech ends.
 */
using System.Globalization;
using System.Speech.Synthesis;
using System.Windows;
using System.Threading;

namespace driverPackageControlCenter
{
    public class AudioSpeechManager
    {
        /// <summary>
        /// Culture used when no installed voice matches the requested one.
        /// </summary>
        public const string CULTURE_NAME_FALLBACK = "en-US"; 

        public static void TextToSpeech(string text, string cultureNameRequested)
        {
            App.Log.Debug("AudioSpeechManager.TextToSpeech() - Start");
            App.Log.Debug(" - text: " + text);

            string cultureName = "";
            App.Log.Debug(" - culture: " + cultureName);

            //
            App.Log.Debug("Enumerating speech engines..");
            SpeechSynthesizer speechSynthesizer = new SpeechSynthesizer();
            PromptBuilder builder;
            foreach (InstalledVoice voice in speechSynthesizer.GetInstalledVoices())
            {
                VoiceInfo info = voice.VoiceInfo;
                App.Log.Debug(string.Format(" - id: {0}, name: {1}, age: {2}, gender: {3},culture: {4} ",
                    info.Id, info.Name, info.Age, info.Gender, info.Culture));
                //
                if (info.Culture.Name == cultureNameRequested)
                {
                    // The match is an exact string comparison of culture names, so a request for
                    // "de" does not match a voice whose culture is "de-DE". Once the name is set,
                    // later matching voices change nothing.
                    if (cultureName == "")
                    {
                        cultureName = cultureNameRequested ;
                    }
                }
            }
            //

            //
            // Check what we've checked, if not ok set default...
            if (cultureName != "")
            {
                App.Log.Debug("ok, using requested cultureName [" + cultureName + "]");
            }
            else
            {
                App.Log.Warning("TextToSpeech-Culture  [" + cultureName + "] not found skipping text output....");
                App.Log.Warning("TextToSpeech-Culture  [" + cultureName + "] not found using default [en-US]");
                cultureName = CULTURE_NAME_FALLBACK;
            }
            //
            if (cultureName != "")
            {
                //
                speechSynthesizer.SetOutputToDefaultAudioDevice();
                //
                builder = new PromptBuilder();
                // Passing a culture to StartVoice asks the synthesizer to choose a voice for that
                // culture for the text appended inside this block.
                builder.StartVoice(new CultureInfo(cultureName));
                builder.AppendText(text);
                builder.EndVoice();
                //
                Thread thread = new Thread(() => { using (speechSynthesizer) speechSynthesizer.Speak(builder); });
                thread.Start();
            }
            //
            App.Log.Debug("AudioSpeechManager.TextToSpeech() - Stop");
        }
    };
};
