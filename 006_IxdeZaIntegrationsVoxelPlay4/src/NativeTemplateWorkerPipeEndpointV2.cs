/*
 * Runs the worker side of a V2 template session over a Windows native transport. A static accept
 * step receives one Hello frame, checks it against the launch nonce, epoch, own manifest and
 * chosen execution contract, replies, and binds the verified identity before it builds an
 * endpoint. The endpoint then serves one request sequence: an optional source exchange answered
 * with a receipt, then exactly one Shutdown that is answered. A failure in either phase disposes
 * the transport, and each endpoint can serve only once.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using IxdeZa.Core.Kernel;
namespace IxdeZa.Integrations.VoxelPlay4
{
public sealed class NativeTemplateWorkerPipeEndpointV2:IDisposable
{readonly WindowsNativeWorkerTransport _transport; readonly CancellationToken _cancellation; int _disposed,_shutdownStarted;
public NativeTemplateSessionIdentityV2 Identity{get;}
NativeTemplateWorkerPipeEndpointV2(WindowsNativeWorkerTransport t,NativeTemplateSessionIdentityV2 i,CancellationToken c){_transport=t;Identity=i;_cancellation=c;}
public static Task<NativeTemplateWorkerPipeEndpointV2> AcceptHelloAsync(WindowsNativeWorkerTransport transport,Guid launchNonce,ulong epoch,Hash256 ownManifest,NativeDeadline startup,CancellationToken cancellation)=>AcceptHelloForContractAsync(transport,launchNonce,epoch,ownManifest,NativeTemplateExecutionContractV2.Instance,startup,cancellation);
public static async Task<NativeTemplateWorkerPipeEndpointV2> AcceptHelloForContractAsync(WindowsNativeWorkerTransport transport,Guid launchNonce,ulong epoch,Hash256 ownManifest,NativeTemplateExecutionContractV2 expected,NativeDeadline startup,CancellationToken cancellation)
{try{if(transport==null||startup==null)throw new ArgumentNullException(); if(!NativeTemplateExecutionContractV2.IsKnown(expected))throw new InvalidDataException("V2 Hello requires its locally selected launch contract.");
transport.RequireTemplateHeldPeer(false);
NativeReceivedFrames helloFramesValue=await transport.ReceiveFramesAsync(startup,cancellation).ConfigureAwait(false);
NativeTemplateSessionIdentityV2 id;NativeDeadline hello;
try{hello=helloFramesValue.Deadline??throw new InvalidDataException("V2 Hello lacks its inherited deadline.");
// Hello must arrive as exactly one frame, and its frames are disposed in the finally block whether
// decoding succeeds or throws. The deadline carried by Hello, not the startup deadline, bounds the
// reply.
if(helloFramesValue.Count!=1||!NativeTemplateProtocolV2.TryDecodeHelloRequest(helloFramesValue[0],launchNonce,epoch,ownManifest,expected,out id))throw new InvalidDataException("Authenticated V2 Hello mismatched the held launch/package.");WindowsNativeWorkerJob.CheckActive(hello,cancellation);}finally{helloFramesValue?.Dispose();}
// The identity is bound only after the reply is sent. Any exception in this method disposes the
// transport before rethrowing, so the caller gets no live transport on failure.
await transport.SendFramesAsync(new[]{NativeTemplateProtocolV2.EncodeHelloReply(id,ownManifest)},hello,cancellation).ConfigureAwait(false);transport.BindVerifiedTemplateHello(id,false);WindowsNativeWorkerJob.CheckActive(hello,cancellation);return new NativeTemplateWorkerPipeEndpointV2(transport,id,cancellation);}catch{transport?.Dispose();throw;}}
public Task ServeShutdownAsync()=>ServeAsync(false);
public Task ServeReceiptOnlyAsync()=>ServeAsync(true);
internal Task ServeOwnerDecodedReceiptAsync(Func<NativeTemplateSessionIdentityV2,NativeTemplateSourceExchangeV2.Received,NativeStorageBudget,NativeDeadline,Task> decode)=>ServeAsync(true,decode??throw new ArgumentNullException(nameof(decode)));
/// <summary>
/// A null decode selects the base contract; a decode delegate selects OwnerDecodedReceipt.
/// Identity's execution digest must match the selected contract.
/// </summary>
async Task ServeAsync(bool sourceEnabled,Func<NativeTemplateSessionIdentityV2,NativeTemplateSourceExchangeV2.Received,NativeStorageBudget,NativeDeadline,Task>decode=null){
NativeReceivedFrames frames=null;
NativeTemplateSourceExchangeV2.Received source=null;
NativeDeadline deadline;
// The Shutdown sequence is 2 when no source exchange happened and 3 after one. The request must
// carry exactly this value.
ulong shutdownArtifactSequence=2;
try
{
// The exchange makes a second call throw even while the first is still running.
if(Volatile.Read(ref _disposed)!=0||Interlocked.Exchange(ref _shutdownStarted,1)!=0)throw new InvalidOperationException("V2 worker endpoint is terminal.");
var contract=decode==null?NativeTemplateExecutionContractV2.Instance:NativeTemplateExecutionContractV2.OwnerDecodedReceipt; if(Identity.ExecutionDigest!=contract.Digest)throw new InvalidDataException("V2 service differs from its locally authenticated execution contract.");
_transport.RequireVerifiedTemplateHello(Identity,false);await _transport.WaitForDataAsync(_cancellation).ConfigureAwait(false);
// This 120-second deadline bounds only the first receive. It is replaced by the deadline inherited
// from the frames.
deadline=new NativeDeadline(TimeSpan.FromSeconds(120));
if(sourceEnabled){frames=await _transport.ReceiveTemplateSourceFramesAsync(Identity,false,3,0,true,deadline,_cancellation).ConfigureAwait(false);}else{frames=await _transport.ReceiveFramesAsync(deadline,_cancellation).ConfigureAwait(false);}
deadline=frames.Deadline??throw new InvalidDataException("V2 message lacks its inherited deadline.");
// A first frame whose byte 7 is 3 starts a source exchange. Any other message goes straight to the
// Shutdown check with sequence 2.
if(sourceEnabled&&frames[0][7]==3)
{
int nextRecord=0;
// Each further fetch passes the next record index, starting at 0, and increments it.
source=await NativeTemplateSourceExchangeV2.ReceiveAsync(frames,Identity,_transport.StorageBudget,_cancellation,(limit,cancellation)=>_transport.ReceiveTemplateSourceFramesAsync(Identity,false,4,nextRecord++,false,limit,cancellation)).ConfigureAwait(false);
// Cleared after the frames are handed to ReceiveAsync, so the finally block does not dispose them.
frames=null;
// The owner's decode finishes before any receipt is sent.
if(decode!=null)await decode(Identity,source,_transport.StorageBudget,deadline).ConfigureAwait(false);
WindowsNativeWorkerJob.CheckActive(deadline,_cancellation);
_transport.RequireVerifiedTemplateHello(Identity,false);
using(NativeTemplateTransferFramesV2.Encoded sourceReply=NativeTemplateTransferFramesV2.EncodeReceipt(_transport.TemplateTransferQueue,Identity,source.Receipt,_transport.StorageBudget,deadline,_cancellation))
{
await _transport.SendTemplateSourceFramesAsync(sourceReply,Identity,false,deadline,_cancellation).ConfigureAwait(false);
}
shutdownArtifactSequence=3;
await _transport.WaitForDataAsync(_cancellation).ConfigureAwait(false);
frames=await _transport.ReceiveFramesAsync(new NativeDeadline(TimeSpan.FromSeconds(120)),_cancellation).ConfigureAwait(false);
deadline=frames.Deadline??throw new InvalidDataException("V2 Shutdown lacks its inherited deadline.");
}
if(frames.Count!=1||!NativeTemplateProtocolV2.TryDecodeShutdownRequest(frames[0],Identity,shutdownArtifactSequence))throw new InvalidDataException("Closed V2 worker admits only its exact terminal Shutdown sequence.");
WindowsNativeWorkerJob.CheckActive(deadline,_cancellation);
_transport.RequireVerifiedTemplateHello(Identity,false);
// On failure the catch disposes the whole endpoint. The finally block disposes frames and source
// on every path.
await _transport.SendFramesAsync(new[]{NativeTemplateProtocolV2.EncodeShutdownReply(Identity,shutdownArtifactSequence)},deadline,_cancellation).ConfigureAwait(false);}catch{Dispose();throw;}finally{frames?.Dispose();source?.Dispose();}}
/// <summary>
/// Repeated calls return without touching the transport again.
/// </summary>
public void Dispose(){if(Interlocked.Exchange(ref _disposed,1)!=0)return;_transport.Dispose();}
}
}
