// Stand-in for the Windows voice service that drives the speech editors: a console program hosting
// PetitGateHttpw.IVoiceService on loopback with a few voices of its own. It speaks nothing: Talk2
// prints the texts and waits as long as they would take, and Save2 writes a silent WAV of that length.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using NAudio.Wave;

namespace PetitGateHttpw.Stubs
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class VoiceService : IVoiceService
    {
        private static Dictionary<int, string> Voices = new Dictionary<int, string>() { { 2000, "voice-a" }, { 2001, "voice-b" }, { 2002, "voice-c" } };

        public Dictionary<int, string> AvatorList()
        {
            return Voices;
        }

        private static string Voice(int cid)
        {
            if (!Voices.ContainsKey(cid)) { throw new FaultException(string.Format("cid {0} not found.", cid)); }
            return Voices[cid];
        }

        public Dictionary<string, Dictionary<string, Dictionary<string, decimal>>> GetDefaultParams2(int cid)
        {
            Voice(cid);
            return new Dictionary<string, Dictionary<string, Dictionary<string, decimal>>>()
            {
                { "effect", new Dictionary<string, Dictionary<string, decimal>>() { { "volume", Range(1.0m, 0.0m, 2.0m, 0.01m) }, { "speed", Range(1.0m, 0.5m, 4.0m, 0.01m) }, { "pitch", Range(1.0m, 0.5m, 2.0m, 0.01m) } } },
                { "emotion", new Dictionary<string, Dictionary<string, decimal>>() { { "joy", Range(0.0m, 0.0m, 1.0m, 0.01m) }, { "anger", Range(0.0m, 0.0m, 1.0m, 0.01m) } } },
            };
        }

        private static Dictionary<string, decimal> Range(decimal value, decimal min, decimal max, decimal step)
        {
            return new Dictionary<string, decimal>() { { "value", value }, { "min", min }, { "max", max }, { "step", step } };
        }

        /// <summary>
        /// 100 ms a character, divided by the "speed" effect (1.0 when not given).
        /// </summary>
        private static double SpeechTime(string[] talktexts, Dictionary<string, decimal> effects)
        {
            decimal speed = (effects != null && effects.ContainsKey("speed")) ? effects["speed"] : 1.0m;
            return 100.0 * talktexts.Sum(t => (t ?? "").Length) / (double)speed;
        }

        public double Talk2(int cid, string[] talktexts, Dictionary<string, decimal> effects, Dictionary<string, decimal> emotions)
        {
            double time = SpeechTime(talktexts, effects);
            Console.WriteLine("{0} talks ({1} ms): {2}", Voice(cid), time, string.Join(" ", talktexts));
            Thread.Sleep((int)time);
            return time;
        }

        public void TalkAsync2(int cid, string[] talktexts, Dictionary<string, decimal> effects, Dictionary<string, decimal> emotions)
        {
            Console.WriteLine("{0} talks ({1} ms): {2}", Voice(cid), SpeechTime(talktexts, effects), string.Join(" ", talktexts));
        }

        public void Save2(int cid, string[] talktexts, string filepath, Dictionary<string, decimal> effects, Dictionary<string, decimal> emotions)
        {
            WaveFormat format = new WaveFormat(16000, 16, 1);
            int samples = (int)(SpeechTime(talktexts, effects) * format.SampleRate / 1000);
            using (WaveFileWriter writer = new WaveFileWriter(filepath, format))
            {
                writer.Write(new byte[samples * format.BlockAlign], 0, samples * format.BlockAlign);
            }
            Console.WriteLine("{0} saved {1}: {2}", Voice(cid), filepath, string.Join(" ", talktexts));
        }

        static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : "http://127.0.0.1:50080/VoiceService";
            using (ServiceHost host = new ServiceHost(new VoiceService()))
            {
                host.AddServiceEndpoint(typeof(IVoiceService), new BasicHttpBinding(), address);
                host.Open();
                Console.WriteLine("Voice service stand-in listening at {0}. Press Enter to stop.", address);
                Console.ReadLine();
            }
        }
    }
}
