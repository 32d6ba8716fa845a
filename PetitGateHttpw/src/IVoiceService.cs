using System.Collections.Generic;
using System.ServiceModel;

namespace PetitGateHttpw
{
    /// <summary>
    /// The contract of the voice service that WCFClient talks to; the stand-in in stubs/VoiceService
    /// hosts this same file.
    /// </summary>
    [ServiceContract]
    public interface IVoiceService
    {
        [OperationContract]
        Dictionary<int, string> AvatorList();

        [OperationContract]
        Dictionary<string, Dictionary<string, Dictionary<string, decimal>>> GetDefaultParams2(int cid);

        [OperationContract]
        double Talk2(int cid, string[] talktexts, Dictionary<string, decimal> effects, Dictionary<string, decimal> emotions);

        [OperationContract]
        void TalkAsync2(int cid, string[] talktexts, Dictionary<string, decimal> effects, Dictionary<string, decimal> emotions);

        [OperationContract]
        void Save2(int cid, string[] talktexts, string filepath, Dictionary<string, decimal> effects, Dictionary<string, decimal> emotions);
    }
}
