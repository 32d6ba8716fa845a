/*
 * Drives the gateway's voice routes through the GatewayFixture, sending requests with Send and
 * reading bodies with Text, then checks status codes, JSON text, the wave-time header and wave
 * bytes. Each expected duration follows from the character count and speed in its request. The
 * effects test changes voice 2001 and resets it before it ends, and the other tests expect the
 * voices they use to be at speed 1.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Xunit;

namespace PetitGateHttpw.Tests
{
    /// <summary>
    /// The voice routes against the stand-in voice service, whose voices are 2000 "voice-a",
    /// 2001 "voice-b" and 2002 "voice-c", and whose speech lasts 100 ms a character divided by speed.
    /// </summary>
    [Collection("gateway")]
    public class VoiceRouteTests
    {
        private GatewayFixture gate;

        public VoiceRouteTests(GatewayFixture fixture)
        {
            gate = fixture;
        }

        [Fact]
        public void VersionIsTheAssemblyVersion()
        {
            Assert.Equal(@"{""version"":""1.0.0.0""}", gate.Text(gate.Send("GET", "VERSION")));
        }

        [Fact]
        public void Avator2ListsVoicesAndTheirParameters()
        {
            Assert.Equal(@"{""2000"":""voice-a"",""2001"":""voice-b"",""2002"":""voice-c""}", gate.Text(gate.Send("GET", "AVATOR2")));
            string parameters = gate.Text(gate.Send("GET", "AVATOR2/2000"));
            Assert.StartsWith(@"{""effect"":{""volume"":{""value"":1.0,""min"":0.0,""max"":2.0,""step"":0.01}", parameters);
            Assert.Contains(@"""emotion"":{""joy"":", parameters);
        }

        [Fact]
        public void EffectAndEmotionSetTheGetParametersAndResetRestores()
        {
            Assert.Equal(HttpStatusCode.OK, gate.Send("GET", "EFFECT/2001/speed/2.5").StatusCode);
            Assert.Equal(HttpStatusCode.OK, gate.Send("GET", "EMOTION/2001/joy/0.5").StatusCode);
            // Joy is an emotion parameter, so asking for it as an effect gets NotFound.
            Assert.Equal(HttpStatusCode.NotFound, gate.Send("GET", "EFFECT/2001/joy/1").StatusCode);
            string changed = gate.Text(gate.Send("GET", "AVATOR2X/2001"));
            Assert.Contains(@"""speed"":2.5", changed);
            Assert.Contains(@"""joy"":0.5", changed);
            // The five characters of abcde at speed 2.5 give 5 × 100 / 2.5 = 200 ms.
            Assert.Equal("200", gate.Send("GET", "SAVE2/2001/abcde").Headers.GetValues("X-Seikaservercompact-Wavtime").Single());

            Assert.Equal(HttpStatusCode.OK, gate.Send("GET", "RESETPARM2/2001").StatusCode);
            string reset = gate.Text(gate.Send("GET", "AVATOR2X/2001"));
            // After the reset, both the speed effect and the joy emotion must be back at their
            // defaults.
            Assert.Contains(@"""speed"":1.0", reset);
            Assert.Contains(@"""joy"":0.0", reset);
        }

        [Fact]
        public void Play2SpeaksByPostAndGet()
        {
            // The POST speaks "ab" and "c", three characters at speed 2, for 150 ms. The GET then
            // speaks the same three characters at speed 1, for 300 ms, so a speed sent in a POST
            // body does not stay on the voice.
            Assert.Equal(@"{""message"" : ""cid 2000 talked in 150 ms."" }", gate.Text(gate.Send("POST", "PLAY2/2000", @"{""talktexts"":[""ab"",""c""],""effects"":{""speed"":2}}")));
            Assert.Equal(@"{""message"" : ""cid 2000 talked in 300 ms."" }", gate.Text(gate.Send("GET", "PLAY2/2000/ab/c")));
        }

        [Fact]
        public void PlayAsync2AnswersBeforeTheSpeechEnds()
        {
            Stopwatch watch = Stopwatch.StartNew();
            var answer = gate.Send("POST", "PLAYASYNC2/2000", @"{""talktext"":""" + new string('a', 100) + @"""}");
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            // A hundred characters at speed 1 would last 10000 ms, so an answer in less time shows
            // the route does not wait for the speech to finish.
            Assert.True(watch.ElapsedMilliseconds < 10000);
        }

        [Fact]
        public void Save2SendsTheWaveAndDeletesIt()
        {
            var post = gate.Send("POST", "SAVE2/2000", @"{""talktext"":""abcdef"",""effects"":{""speed"":2}}");
            // Six characters at speed 2 give 600 / 2 = 300 ms.
            Assert.Equal("300", post.Headers.GetValues("X-Seikaservercompact-Wavtime").Single());
            byte[] wav = post.Content.ReadAsByteArrayAsync().Result;
            Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
            // The two path segments give four characters on voice 2002 at speed 1, so 400 ms.
            Assert.Equal("400", gate.Send("GET", "SAVE2/2002/ab/cd").Headers.GetValues("X-Seikaservercompact-Wavtime").Single());
            // No wave files may be left in the work folder after either save.
            Assert.Empty(Directory.GetFiles(Path.Combine(gate.GatewayDirectory, "work")));
        }

        [Fact]
        public void CidFindsAVoiceByName()
        {
            Assert.Equal(@"{""cid"":2001}", gate.Text(gate.Send("GET", "CID/voice-b")));
            Assert.Equal(HttpStatusCode.NotFound, gate.Send("GET", "CID/nobody").StatusCode);
        }

        [Fact]
        public void ErrorPaths()
        {
            Assert.Equal(@"{""message"" : ""cid 9999 not found."" }", gate.Text(gate.Send("GET", "AVATOR2/9999")));
            Assert.Equal(HttpStatusCode.NotFound, gate.Send("GET", "AVATOR2X/abc").StatusCode);
            // PLAY2 without any text segments is not a known route.
            Assert.Equal(HttpStatusCode.NotFound, gate.Send("GET", "PLAY2/2000").StatusCode);
            Assert.Equal(HttpStatusCode.NotImplemented, gate.Send("POST", "AVATOR2X/2000", "{}").StatusCode);
            // A body that cannot be parsed, or an effect value that is not a number, ends in a
            // server error instead of NotFound.
            Assert.Equal(HttpStatusCode.InternalServerError, gate.Send("POST", "PLAY2/2000", "not json").StatusCode);
            Assert.Equal(HttpStatusCode.InternalServerError, gate.Send("GET", "EFFECT/2000/speed/fast").StatusCode);
        }
    }
}
