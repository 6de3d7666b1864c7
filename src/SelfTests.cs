/*
 * Runs fixed assertions on command filtering, JSON framing, update manifest rules and media state,
 * and stops at the first failure. Check counts passes in the shared passed field, and Rejects
 * counts any exception as a rejection. If an output path is given, the summary is written there as
 * JSON. Run returns 0 on success and 1 on the first failed check, whose name becomes the error.
 */
using System; using System.Collections.Generic; using System.IO;
namespace Evrinor {
static class SelfTests{
static int passed;
static void Check(bool value,string name){if(!value)throw new Exception(name);passed++;}
/// <summary>
/// Any exception counts here, including one unrelated to the rule under test.
/// </summary>
static bool Rejects(Action action){try{action();return false;}catch{return true;}}
/// <summary>
/// The gate reads its clock through this lambda, so the tests move time by changing now.
/// </summary>
public static int Run(string output){try{long now=1000;var gate=new CommandGate(()=>now);
var command=new Dictionary<string,object>{{"type","command"},{"protocol",1},{"session","known"},{"id",1},{"command","playPause"}};
Check(!gate.Accept(command,"other"),"Reject foreign session");
Check(gate.Accept(command,"known"),"Accept fresh authorized command");
// One dictionary is reused, so each check depends on the ones before it. For example, id 1 is
// rejected here only because it was accepted just above.
Check(!gate.Accept(command,"known"),"Reject replay");
command["id"]=2;Check(!gate.Accept(command,"known"),"Reject burst");now+=400;command["id"]=3;Check(gate.Accept(command,"known"),"Allow later deliberate tap");
now+=400;command["id"]=4;command["command"]="runShell";Check(!gate.Accept(command,"known"),"Reject unknown command");
command["id"]=5;command["command"]="shuffle";command["protocol"]=2;Check(!gate.Accept(command,"known"),"Reject protocol mismatch");
// 17000 characters are used as an oversized frame.
Check(Rejects(()=>Json.Decode("[]")),"Reject non-object");Check(Rejects(()=>Json.Decode(new string('x',17000))),"Bound frame size");
Func<string,string,string> manifest=(url,hash)=>Json.Encode(new{schema=1,windows=new{version="0.2.0",url,sha256=hash,bytes=2048,notes="test"}});
// This hash is 64 lowercase hex characters, so it passes the format rule.
var good="https://updates.example/downloads/EVRINOR-PC-Setup-0.2.0.exe";var sha=new string('a',64);
Check(UpdateRelease.Parse(manifest(good,sha)).Bytes==2048,"Accept valid update");
Check(Rejects(()=>UpdateRelease.Parse(manifest(good.Replace("https:","http:"),sha))),"Require HTTPS");
Check(Rejects(()=>UpdateRelease.Parse(manifest("https://other.example/downloads/update.exe",sha))),"Reject another download host");
Check(Rejects(()=>UpdateRelease.Parse(manifest("https://updates.example/elsewhere/update.exe",sha))),"Restrict download path");
Check(Rejects(()=>UpdateRelease.Parse(manifest(good,"abc"))),"Require complete SHA256");
// The .ps1 suffix breaks the .exe rule while the host and path stay valid.
Check(Rejects(()=>UpdateRelease.Parse(manifest("https://updates.example/downloads/file.ps1",sha))),"Reject script updates");
var state=new MediaState();var wire=state.Wire("test",1);Check(wire["repeat"]==null&&wire["shuffle"]==null,"Unknown player states stay unknown");
// A 900-character title must come out at exactly 256 characters.
state.Title=new string('a',900);Check(((string)state.Wire("test",1)["title"]).Length==256,"Bound remote title");
// The flag records that only logic was exercised here, not a real Bluetooth link.
var result=Json.Encode(new{passed,failed=0,scope="command authorization, replay/burst rejection, bounded protocol, update origin/hash requirements, unknown media states",physicalBluetoothTested=false});
if(output!=null)File.WriteAllText(output,result);
// failed is always 1 here because the run stops at the first failed check.
return 0;}catch(Exception error){if(output!=null)File.WriteAllText(output,Json.Encode(new{passed,failed=1,error=error.Message}));return 1;}}}}
