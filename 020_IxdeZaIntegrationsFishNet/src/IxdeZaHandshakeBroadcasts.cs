/*
 * Declares the hello a client sends, with protocol version, pack identity and content hashes. Also
 * declares the response that accepts or rejects the hello and returns an actor id and resume
 * token.
 */
using FishNet.Broadcast;

namespace IxdeZa.Integrations.FishNet;

public struct IxdeZaHelloBroadcast : IBroadcast
{
    public ushort ProtocolMajor;
    public ushort ProtocolMinor;
    public string GamePackId;
    public string GamePackVersion;
    public string PackSetHash;
    public string MappingHash;
    public string ContentHash;
    public string ResumeToken;
}

public struct IxdeZaHandshakeResponseBroadcast : IBroadcast
{
    public bool Accepted;
    public int RejectionCode;
    public string Message;
    public ulong ActorId;
    public string ResumeToken;
}
