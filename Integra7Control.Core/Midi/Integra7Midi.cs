/*
 * Opens named MIDI ports and talks to an INTEGRA-7 over them, sending channel messages and
 * building Roland SysEx frames. Reads use a request-and-wait pattern. RequestAsync records the
 * expected address in shared pending fields and sends an RQ1. OnEventReceived, running on the
 * input callback, completes the waiting task when a DT1 with that address arrives. A semaphore
 * lets only one request or identity query be in flight at a time, and a lock guards the pending
 * fields between the two sides. The part, studio-set and system reads chain these requests and
 * append optional extra blocks.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Multimedia;

namespace Integra7Control.Core.Midi;

public sealed class Integra7Midi:IDisposable
{
public byte DeviceId{get;set;} = 0x10;
private static readonly byte[]ModelId={0x00,0x00,0x64};
public const byte RolandId=0x41;
public const byte CmdRQ1=0x11;
public const byte CmdDT1=0x12;
public static readonly byte[]IdentityRequest={0xF0,0x7E,0x7F,0x06,0x01,0xF7};
private OutputDevice?output;
private InputDevice?input;
/// <summary>
/// Admits one outstanding request at a time, so a single pendingAddress/pendingReply pair is enough
/// to match replies.
/// </summary>
private readonly SemaphoreSlim requestGate=new(1,1);
/// <summary>
/// Guards the pending fields, which the input callback thread reads while RequestAsync and
/// RequestIdentityAsync set and clear them.
/// </summary>
private readonly object pendingLock=new();
private byte[]?pendingAddress;
private TaskCompletionSource<byte[]>?pendingReply;
private TaskCompletionSource<byte[]>?pendingIdentity;
public string OutputName{get;private set;}="";
public string InputName{get;private set;}="";
public event Action<byte[]>?SysExReceived;
public event Action<byte[]>?SysExSent;
public event Action<string>?Problem;
public bool IsOpen=>output!=null;
internal OutputDevice?Output=>output;
public bool IsInputOpen=>input!=null;
public const string NoInput="(none)";

public static List<string>GetOutputNames()
{
    var names=new List<string>();
    try{foreach(var d in OutputDevice.GetAll()){names.Add(d.Name);d.Dispose();}}catch{}
    return names;
}
public static List<string>GetInputNames()
{
    var names=new List<string>();
    try{foreach(var d in InputDevice.GetAll()){names.Add(d.Name);d.Dispose();}}catch{}
    return names;
}

///<summary>Open the ports you want, by name. Pass null or NoInput for input if you don't need to hear back.</summary>
public string?Open(string outputName,string?inputName)
{
    // Any previously open ports are released first. A failure opening output closes everything,
    // while a failure opening input closes only input and leaves output open even though an error
    // string is returned. Null means success.
    Close();
    try
    {
        output=OutputDevice.GetByName(outputName);
        output.ErrorOccurred+=(_,e)=>Problem?.Invoke("MIDI Out error: "+e.Exception.Message);
        OutputName=outputName;
    }
    catch(Exception e){Close();return $"Could not open MIDI Out \"{outputName}\": {e.Message}";}

    // Null, empty or NoInput means output-only use, so replies cannot arrive and RequestAsync will
    // time out.
    if(string.IsNullOrEmpty(inputName)||inputName==NoInput)return null;
    try
    {
        input=InputDevice.GetByName(inputName);
        input.EventReceived+=OnEventReceived;
        input.ErrorOccurred+=(_,e)=>Problem?.Invoke("MIDI In error: "+e.Exception.Message);
        input.StartEventsListening();
        InputName=inputName;
    }
    catch(Exception e){CloseInput();return $"Could not open MIDI In \"{inputName}\": {e.Message}";}
    return null;
}

public void Close()
{
    CloseInput();
    // The field is cleared before disposing, so IsOpen and concurrent senders see the port as gone
    // even if Dispose throws.
    var o=output;output=null;
    if(o!=null){try{o.Dispose();}catch{}}
    OutputName="";
}
private void CloseInput()
{
    var i=input;input=null;
    if(i!=null)
    {
        // Unsubscribing first keeps events from a stopping device out of the pending-reply
        // matching.
        try{i.EventReceived-=OnEventReceived;if(i.IsListeningForEvents)i.StopEventsListening();}catch{}
        try{i.Dispose();}catch{}
    }
    InputName="";
}

///<summary>Raised after each successful send.</summary>
public event Action?Sent;

///<summary>Send any SysEx message (already complete, starting F0 ending F7).</summary>
public string?SendSysEx(byte[]message)
{
    var o=output;if(o==null)return"MIDI Out is not open.";
    // The frame must start with F0, end with F7 and hold at least one byte between them. The
    // library event is given everything after F0, so the trailing F7 stays in its data.
    if(message.Length<3||message[0]!=0xF0||message[^1]!=0xF7)return"Not a complete SysEx message.";
    try{o.SendEvent(new NormalSysExEvent(message[1..]));SysExSent?.Invoke(message);Sent?.Invoke();return null;}
    catch(Exception e){return"Sending SysEx failed: "+e.Message;}
}

/// <summary>
/// Shared by the channel-message helpers: returns null on success or an error string, and raises
/// Sent only when the send did not throw.
/// </summary>
private string?Send(MidiEvent e){var o=output;if(o==null)return"MIDI Out is not open.";try{o.SendEvent(e);Sent?.Invoke();return null;}catch(Exception ex){return"Sending MIDI failed: "+ex.Message;}}

/// <summary>
/// Channels are 1-16 here and are shifted to the 0-15 the event expects.
/// </summary>
public string?SendControlChange(int channel,int controller,int value)
    =>Send(new ControlChangeEvent((SevenBitNumber)(byte)controller,(SevenBitNumber)(byte)value){Channel=(FourBitNumber)(byte)(channel-1)});
///<summary>Program Change only. To change the sound, use SendBankAndProgram.</summary>
public string?SendProgramChange(int channel,int patch1to128)
    =>Send(new ProgramChangeEvent((SevenBitNumber)(byte)(patch1to128-1)){Channel=(FourBitNumber)(byte)(channel-1)});
/// <summary>
/// Bank select MSB (CC0), then LSB (CC32), then Program Change. The ?? chain stops at the first
/// error, so a failed bank message sends no program change.
/// </summary>
public string?SendBankAndProgram(int channel,int msb,int lsb,int patch1to128)
    =>SendControlChange(channel,0,msb)
      ??SendControlChange(channel,32,lsb)
      ??SendProgramChange(channel,patch1to128);
public string?SendNoteOn(int channel,int note,int velocity)
    =>Send(new NoteOnEvent((SevenBitNumber)(byte)note,(SevenBitNumber)(byte)velocity){Channel=(FourBitNumber)(byte)(channel-1)});
public string?SendNoteOff(int channel,int note)
    =>Send(new NoteOffEvent((SevenBitNumber)(byte)note,(SevenBitNumber)0){Channel=(FourBitNumber)(byte)(channel-1)});
///<summary>Sustain off, all notes off, all sounds off, on all 16 channels.</summary>
public string?SendPanic()
{
    // For each channel, CC64 (sustain), CC123 (all notes off) and CC120 (all sound off) are sent
    // with value 0. The first error aborts the remaining channels.
    for(int c=1;c<=16;c++)
    {
        var err=SendControlChange(c,64,0)??SendControlChange(c,123,0)??SendControlChange(c,120,0);
        if(err!=null)return err;
    }
    return null;
}

///<summary>Ask the INTEGRA-7 to load expansions A-D.</summary>
public string?LoadExpansions(int slotA,int slotB,int slotC,int slotD)
{
    // Each slot is masked to 7 bits so it is a legal SysEx data byte. The checksum covers the
    // address bytes plus the four slot bytes.
    var data=new List<byte>(Integra7Addresses.LoadExpansions){(byte)(slotA&0x7F),(byte)(slotB&0x7F),(byte)(slotC&0x7F),(byte)(slotD&0x7F)}.ToArray();
    var m=new List<byte>{0xF0,RolandId,DeviceId,ModelId[0],ModelId[1],ModelId[2],CmdRQ1};
    m.AddRange(data);m.Add(Checksum(data,0,data.Length));m.Add(0xF7);
    return SendSysEx(m.ToArray());
}

///<summary>DT1: send bytes to the INTEGRA-7.</summary>
public string?WriteData(byte[]address,byte[]data)
{
    var payload=new List<byte>(address);payload.AddRange(data);var p=payload.ToArray();
    var m=new List<byte>{0xF0,RolandId,DeviceId,ModelId[0],ModelId[1],ModelId[2],CmdDT1};
    m.AddRange(p);m.Add(Checksum(p,0,p.Length));m.Add(0xF7);
    return SendSysEx(m.ToArray());
}

// The checksum algorithm
public static byte Checksum(byte[]bytes,int start,int count)
{
    int sum=0;for(int i=start;i<start+count;i++)sum+=bytes[i];
    return(byte)((128-sum%128)%128);
}
// The size is the byte count written across four bytes of 7 bits each
private static byte[]SizeBytes(int size)=>new byte[]{(byte)((size>>21)&0x7F),(byte)((size>>14)&0x7F),(byte)((size>>7)&0x7F),(byte)(size&0x7F)};

/// <summary>
/// Frame: F0, Roland ID, device ID, three model bytes, RQ1, four address bytes, four size bytes,
/// checksum over address and size, F7.
/// </summary>
public byte[]BuildRQ1(byte[]address,int size)
{
    var payload=new List<byte>(address);payload.AddRange(SizeBytes(size));
    var m=new List<byte>{0xF0,RolandId,DeviceId,ModelId[0],ModelId[1],ModelId[2],CmdRQ1};
    m.AddRange(payload);
    var p=payload.ToArray();
    m.Add(Checksum(p,0,p.Length));
    m.Add(0xF7);
    return m.ToArray();
}
/// <summary>
/// Treats the four 7-bit address bytes as one 28-bit number, adds the offset, and splits it again
/// so carries cross byte boundaries. Example: {0x01,0x02,0x03,0x7F} plus 1 gives
/// {0x01,0x02,0x04,0x00}.
/// </summary>
public static byte[]Offset(byte[]address,int offset)
{
    int v=(address[0]<<21)|(address[1]<<14)|(address[2]<<7)|address[3];v+=offset;
    return new byte[]{(byte)((v>>21)&0x7F),(byte)((v>>14)&0x7F),(byte)((v>>7)&0x7F),(byte)(v&0x7F)};
}

private void OnEventReceived(object?sender,MidiEventReceivedEventArgs e)
{
    if(e.Event is not SysExEvent se||se.Data==null)return;
    // The incoming data may or may not include the leading F0 and trailing F7. Both are normalised
    // so listeners and the checks below always see a complete F0…F7 frame.
    var body=new List<byte>(se.Data);if(body.Count>0&&body[0]==0xF0)body.RemoveAt(0);
    if(body.Count==0||body[^1]!=0xF7)body.Add(0xF7);
    var msg=new byte[body.Count+1];msg[0]=0xF0;body.CopyTo(msg,1);
    SysExReceived?.Invoke(msg);
    // Identity reply
    if(msg.Length>=6&&msg[1]==0x7E&&msg[3]==0x06&&msg[4]==0x02){lock(pendingLock)pendingIdentity?.TrySetResult(msg);return;}
    // a DT1 reply from an INTEGRA-7
    if(msg.Length<14||msg[1]!=RolandId||msg[3]!=ModelId[0]||msg[4]!=ModelId[1]||msg[5]!=ModelId[2]||msg[6]!=CmdDT1)return;
    lock(pendingLock)
    {
        if(pendingAddress==null||pendingReply==null)return;
        // Only a reply whose four address bytes equal the requested address completes the wait, so
        // unrelated DT1 traffic is ignored.
        for(int i=0;i<4;i++)if(msg[7+i]!=pendingAddress[i])return;
        pendingReply.TrySetResult(msg);
    }
}

/// <summary>
/// Ok depends only on Error. A length mismatch still carries Data while Ok is false.
/// </summary>
public sealed record Reply(byte[]?Data,string?Error,bool TimedOut=false,bool ChecksumError=false,bool WrongLength=false,double Milliseconds=0)
{public bool Ok=>Error==null;}

public async Task<Reply>RequestAsync(byte[]address,int size,int timeoutMs=1000)
{
    await requestGate.WaitAsync();
    // Continuations run asynchronously so the MIDI input thread, which calls TrySetResult under
    // the lock, does not go on to run the awaiting code.
    var tcs=new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
    var started=Stopwatch.StartNew();
    try
    {
        // The address is cloned so later changes to the caller's array cannot affect matching.
        lock(pendingLock){pendingAddress=(byte[])address.Clone();pendingReply=tcs;}
        var err=SendSysEx(BuildRQ1(address,size));
        if(err!=null)return new(null,err);
        // On timeout the task stays pending, and clearing it in finally makes any late reply be
        // dropped.
        if(await Task.WhenAny(tcs.Task,Task.Delay(timeoutMs))!=tcs.Task)
            return new(null,$"No reply within {timeoutMs} ms.",TimedOut:true,Milliseconds:started.Elapsed.TotalMilliseconds);
        var msg=tcs.Task.Result;
        // Thirteen non-data bytes: F0, ID, device, three model bytes, command, four address bytes,
        // checksum, F7. A 14-byte reply therefore holds 1 data byte.
        var dataLen=msg.Length-13;
        double m=started.Elapsed.TotalMilliseconds;
        if(dataLen<0)return new(null,"Reply too short.",WrongLength:true,Milliseconds:m);
        // Recomputes the checksum over the address and data, from index 7 up to the checksum byte,
        // and compares it with the second-to-last byte.
        int sum=0;for(int i=7;i<7+4+dataLen;i++)sum+=msg[i];
        var expected=(byte)((128-sum%128)%128);
        if(expected!=msg[^2])return new(null,$"Checksum error (got {msg[^2]:X2}, expected {expected:X2}).",ChecksumError:true,Milliseconds:m);
        var data=msg[11..(11+dataLen)];
        if(dataLen!=size)return new(data,$"Asked for {size} bytes, got {dataLen}.",WrongLength:true,Milliseconds:m);
        return new(data,null,Milliseconds:m);
    }
    finally{lock(pendingLock){pendingAddress=null;pendingReply=null;}requestGate.Release();}
}

///<summary>Universal identity request (channel 7F). Returns the identity reply, or null if none arrives.</summary>
public async Task<byte[]?>RequestIdentityAsync(int timeoutMs=1000)
{
    await requestGate.WaitAsync();
    var tcs=new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
    try
    {
        lock(pendingLock)pendingIdentity=tcs;
        if(SendSysEx(IdentityRequest)!=null)return null;
        // Null on send failure or timeout, otherwise the matched identity reply frame.
        return await Task.WhenAny(tcs.Task,Task.Delay(timeoutMs))==tcs.Task?tcs.Task.Result:null;
    }
    finally{lock(pendingLock)pendingIdentity=null;requestGate.Release();}
}

///<summary>The time of the last reply to ReadPartAsync, ReadStudioSetCommonAsync or ReadSystemCommonAsync, in ms.</summary>
public int LastResponseMs{get;private set;}
/// <summary>
/// LastResponseMs is updated only on success, and any error detail is discarded to null.
/// </summary>
private async Task<byte[]?>ReadBlockAsync(byte[]address,int size,int timeoutMs)
{
    var r=await RequestAsync(address,size,timeoutMs);
    if(!r.Ok)return null;
    LastResponseMs=(int)r.Milliseconds;return r.Data;
}

///<summary>One StudioSet Part block (0x4D bytes), followed by its Temporary Tone's name when its bank has one. Null unless the block came back whole.</summary>
public async Task<byte[]?>ReadPartAsync(int part)
{
    // Short 300 ms timeouts are used for this read and the optional name read.
    var data=await ReadBlockAsync(Integra7Addresses.StudioSetPart(part),Integra7Addresses.StudioSetPartSize,300);
    if(data==null)return null;
    var at=Integra7Addresses.TemporaryToneNameAddress(part,data[Integra7Addresses.PartBankMsb],out int len);
    // The name block is appended only when the address helper returns an address and that read
    // succeeds. Otherwise the bare part block is returned.
    var name=at==null?null:await ReadBlockAsync(at,len,300);
    return name==null?data:data.Concat(name).ToArray();
}
///<summary>StudioSet Common (0x54 bytes) followed by the Setup's Studio Set bank and number (3 bytes, when they came). Null if Common did not come.</summary>
public async Task<byte[]?>ReadStudioSetCommonAsync()
{
    var data=await ReadBlockAsync(Integra7Addresses.StudioSetCommon,Integra7Addresses.StudioSetCommonSize,300);
    if(data==null)return null;
    var setup=await ReadBlockAsync(Integra7Addresses.SetupStudioSet,3,300);
    return setup==null?data:data.Concat(setup).ToArray();
}
///<summary>System Common: the reply time in ms and its data (null if none came).</summary>
public async Task<(int,byte[]?)>ReadSystemCommonAsync()
{
    // Uses the default 1000 ms timeout. The elapsed time is returned even on failure, while
    // LastResponseMs changes only on success.
    var r=await RequestAsync(Integra7Addresses.SystemCommon,Integra7Addresses.SystemCommonSize);
    if(r.Ok)LastResponseMs=(int)r.Milliseconds;
    return((int)r.Milliseconds,r.Ok?r.Data:null);
}

/// <summary>
/// Ports are closed before the semaphore is disposed. Calling a request after Dispose would then
/// fail on the disposed gate.
/// </summary>
public void Dispose(){Close();requestGate.Dispose();}
}
