/*
 * Keeps Windows Filtering Platform block filters for each protected target and SID, plus temporary
 * allow filters toward gateways. A persistent engine session holds the baseline, whose filter keys
 * are derived from the SID and path. A separate dynamic session holds the allows, so closing it
 * drops them all. Permit refuses to run unless VerifyBaseline reads back every expected denial
 * unchanged. RemovePersistedBaseline rebuilds the keys from saved state to delete filters that
 * outlived this object.
 */
using System.ComponentModel;
using System.Net;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.NetworkManagement.WindowsFilteringPlatform;

namespace ZentaFen.Protection;

public sealed unsafe partial class WfpPolicy : IProtectionFilter
{
 static readonly Guid SubLayer = new("4954cc67-ab7e-49ad-ad7a-876b83791ace");
 /// <summary>
 /// _engine is the persistent session for baseline work; _allows is the dynamic session, default
 /// whenever no allows exist.
 /// </summary>
 FWPM_ENGINE_HANDLE _engine, _allows;
 /// <summary>
 /// Filter keys derive from _targets and _sid, so these must describe what is actually installed.
 /// </summary>
 ProtectedTarget[] _targets = [];
 string _sid = "";
 /// <summary>
 /// Adds the sublayer on construction; errors other than 0x80320009 throw.
 /// </summary>
 public WfpPolicy(){_engine=Open(false);fixed(char* name="ZentaFen application protection"){var sub=new FWPM_SUBLAYER0{subLayerKey=SubLayer,flags=1,weight=0x7000};sub.displayData.name=name;var err=PInvoke.FwpmSubLayerAdd0(_engine,&sub,default);if(err!=0x80320009)Check(err);}}
 /// <summary>
 /// The previous baseline's keys and each new key are deleted before the new filters are added, so
 /// reinstalling, with other targets or another SID too, replaces filters rather than duplicating or
 /// orphaning them; all changes commit together or not at all, and a failure keeps the previous
 /// targets and SID.
 /// </summary>
 public void InstallBaseline(ProtectedTarget[] targets,string sid){Revoke();var(oldTargets,oldSid)=(_targets,_sid);try{Transaction(_engine,()=>{foreach(var t in oldTargets)foreach(var v6 in new[]{false,true}){var k=Key(t,v6);var del=PInvoke.FwpmFilterDeleteByKey0(_engine,&k);if(del!=0x80320003)Check(del);}_targets=targets;_sid=sid;foreach(var t in targets)foreach(var v6 in new[]{false,true}){var k=Key(t,v6);var del=PInvoke.FwpmFilterDeleteByKey0(_engine,&k);if(del!=0x80320003)Check(del);Add(_engine,t,v6,null,k);}});}catch{(_targets,_sid)=(oldTargets,oldSid);throw;}if(!VerifyBaseline())throw new InvalidOperationException("WFP baseline readback failed");}
 /// <summary>
 /// Returns false on empty targets, a missing filter or any field mismatch, but throws if the
 /// target's app ID cannot be computed; the app ID is recomputed from the current path and compared
 /// byte for byte.
 /// </summary>
 public bool VerifyBaseline(){if(_targets.Length==0)return false;foreach(var t in _targets)foreach(var v6 in new[]{false,true}){var k=Key(t,v6);FWPM_FILTER0* f=null;if(PInvoke.FwpmFilterGetByKey0(_engine,&k,&f)!=0)return false;try{if(f->action.type!=FWP_ACTION_TYPE.FWP_ACTION_BLOCK||f->subLayerKey!=SubLayer||f->layerKey!=Layer(v6)||f->numFilterConditions!=2||(f->flags&FWPM_FILTER_FLAGS.FWPM_FILTER_FLAG_PERSISTENT)==0)return false;FWP_BYTE_BLOB* appRaw=null;fixed(char*p=t.Path)Check(PInvoke.FwpmGetAppIdFromFileName0(p,&appRaw));try{var c=f->filterCondition;if(c[0].fieldKey!=PInvoke.FWPM_CONDITION_ALE_APP_ID||c[0].conditionValue.type!=FWP_DATA_TYPE.FWP_BYTE_BLOB_TYPE||c[1].fieldKey!=PInvoke.FWPM_CONDITION_ALE_USER_ID||c[1].conditionValue.type!=FWP_DATA_TYPE.FWP_SECURITY_DESCRIPTOR_TYPE||c[0].matchType!=FWP_MATCH_TYPE.FWP_MATCH_EQUAL||c[1].matchType!=FWP_MATCH_TYPE.FWP_MATCH_EQUAL||!Bytes(c[0].conditionValue.byteBlob).SequenceEqual(Bytes(appRaw))||!Bytes(c[1].conditionValue.sd).SequenceEqual(UserDescriptor()))return false;}finally{Free(appRaw);}}finally{Free(f);}}return true;}
 /// <summary>
 /// Each target gets one allow per gateway in that gateway's address family, under a fresh random
 /// key; any failure, including an unparsable IP, aborts and closes the session.
 /// </summary>
 public void Permit(Gateway[] gateways){Revoke();if(!VerifyBaseline())throw new InvalidOperationException("WFP denials are missing or changed");_allows=Open(true);try{Transaction(_allows,()=>{foreach(var t in _targets)foreach(var g in gateways)Add(_allows,t,IPAddress.Parse(g.Ip).AddressFamily==System.Net.Sockets.AddressFamily.InterNetworkV6,g,Guid.NewGuid());});}catch{Revoke();throw;}}
 public void Revoke(){if(_allows.IsNull)return;Check(PInvoke.FwpmEngineClose0(_allows));_allows=default;}//Dynamic flag removes the allows when its session closes.
 /// <summary>
 /// Missing filters are tolerated; _targets clears only after commit, and _sid is kept.
 /// </summary>
 public void RemoveBaseline(){Revoke();Transaction(_engine,()=>{foreach(var t in _targets)foreach(var v6 in new[]{false,true}){var k=Key(t,v6);var err=PInvoke.FwpmFilterDeleteByKey0(_engine,&k);if(err!=0x80320003)Check(err);}});_targets=[];}
 /// <summary>
 /// Setting the saved targets and SID makes Key yield the same GUIDs as at install.
 /// </summary>
 public static void RemovePersistedBaseline(PersistedProtection saved){if(saved.Arm.Targets.Length==0||string.IsNullOrWhiteSpace(saved.UserSid))return;using var policy=new WfpPolicy{_targets=saved.Arm.Targets,_sid=saved.UserSid};policy.RemoveBaseline();}
 static FWPM_FILTER_CONDITION0 Condition(Guid field,FWP_DATA_TYPE type)=>new(){fieldKey=field,matchType=FWP_MATCH_TYPE.FWP_MATCH_EQUAL,conditionValue=new(){type=type}};
 /// <summary>
 /// The DACL grants CC to _sid; its binary form must match the stored condition exactly.
 /// </summary>
 byte[] UserDescriptor(){var d=new RawSecurityDescriptor($"D:(A;;CC;;;{_sid})");var r=new byte[d.BinaryLength];d.GetBinaryForm(r,0);return r;}
 /// <summary>
 /// Uppercasing makes paths differing only in case share a key; the v6 flag renders as True or
 /// False, keeping the two families apart. Changing this string orphans existing filters.
 /// </summary>
 Guid Key(ProtectedTarget target,bool v6){var raw=SHA256.HashData(Encoding.UTF8.GetBytes($"ZentaFen.Protection/v1/{_sid}/{target.Path.ToUpperInvariant()}/{v6}"));return new(raw[..16]);}
 static Guid Layer(bool v6)=>v6?PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V6:PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V4;
 /// <summary>
 /// The checked cast throws rather than wrapping when a blob exceeds int.MaxValue bytes.
 /// </summary>
 static ReadOnlySpan<byte> Bytes(FWP_BYTE_BLOB* blob)=>new(blob->data,checked((int)blob->size));
 static void Free(void* data){if(data!=null)PInvoke.FwpmFreeMemory0(&data);}
 static FWPM_ENGINE_HANDLE Open(bool dynamic){var session=new FWPM_SESSION0{flags=dynamic?1u:0,txnWaitTimeoutInMSec=2000};FWPM_ENGINE_HANDLE h;Check(PInvoke.FwpmEngineOpen0(default,10,null,&session,&h));return h;}
 /// <summary>
 /// A failed commit also aborts; the abort result is ignored so the original exception surfaces.
 /// </summary>
 static void Transaction(FWPM_ENGINE_HANDLE handle,Action body){Check(PInvoke.FwpmTransactionBegin0(handle,0));try{body();Check(PInvoke.FwpmTransactionCommit0(handle));}catch{PInvoke.FwpmTransactionAbort0(handle);throw;}}
 static void Check(uint error){if(error!=0)throw new Win32Exception((int)error,$"WFP operation failed (0x{error:X8})");}
 /// <summary>
 /// The engine closes even if Revoke throws; persistent baseline filters remain.
 /// </summary>
 public void Dispose(){try{Revoke();}finally{if(!_engine.IsNull){PInvoke.FwpmEngineClose0(_engine);_engine=default;}}}
}
