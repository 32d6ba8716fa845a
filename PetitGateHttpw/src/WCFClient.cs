/*
 * Gives the gateway each voice-service operation as a plain method. Every one goes through Call,
 * which opens a channel from the single factory, runs the operation and then closes or aborts that
 * channel.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace PetitGateHttpw
{
    /// <summary>
    /// The client of the voice service, at the client endpoint "VoiceService" of the program's
    /// configuration. Each call gets its own channel, so a failed call does not fault the next.
    /// </summary>
    class WCFClient
    {
        private ChannelFactory<IVoiceService> Factory;

        public WCFClient()
        {
            Factory = new ChannelFactory<IVoiceService>("VoiceService");
        }

        private T Call<T>(Func<IVoiceService, T> call)
        {
            IVoiceService channel = Factory.CreateChannel();
            // If the operation or Close throws, the channel is aborted, since closing a faulted
            // channel throws again, and the exception still reaches the caller.
            try
            {
                T result = call(channel);
                ((IClientChannel)channel).Close();
                return result;
            }
            catch (Exception)
            {
                ((IClientChannel)channel).Abort();
                throw;
            }
        }

        public Dictionary<int, string> AvatorList()
        {
            return Call(c => c.AvatorList());
        }

        public Dictionary<string, Dictionary<string, Dictionary<string, decimal>>> GetDefaultParams2(int cid)
        {
            return Call(c => c.GetDefaultParams2(cid));
        }

        public double Talk2(int cid, string[] talktexts, Dictionary<string, decimal> effects, Dictionary<string, decimal> emotions)
        {
            return Call(c => c.Talk2(cid, talktexts, effects, emotions));
        }

        public void TalkAsync2(int cid, string[] talktexts, Dictionary<string, decimal> effects, Dictionary<string, decimal> emotions)
        {
            // The true is a dummy so a void operation fits Call's Func<IVoiceService, T>.
            Call(c => { c.TalkAsync2(cid, talktexts, effects, emotions); return true; });
        }

        public void Save2(int cid, string[] talktexts, string filepath, Dictionary<string, decimal> effects, Dictionary<string, decimal> emotions)
        {
            Call(c => { c.Save2(cid, talktexts, filepath, effects, emotions); return true; });
        }
    }
}
