using System.Buffers.Binary;
using System.Net;
using Windows.Win32;
using Windows.Win32.NetworkManagement.WindowsFilteringPlatform;

namespace ZentaFen.Protection;

public sealed unsafe partial class WfpPolicy
{
 /// <summary>
 /// Without a gateway: the persistent BLOCK filter that VerifyBaseline reads back, with exactly the app ID and
 /// user conditions. With one: the same two conditions plus the gateway as remote address, a PERMIT weighted
 /// above the block, and not persistent, so closing its dynamic session removes it.
 /// </summary>
 void Add(FWPM_ENGINE_HANDLE handle,ProtectedTarget target,bool v6,Gateway? gateway,Guid key){FWP_BYTE_BLOB* app=null;fixed(char*p=target.Path)Check(PInvoke.FwpmGetAppIdFromFileName0(p,&app));try{var sd=UserDescriptor();var remote=gateway is null?null:IPAddress.Parse(gateway.Ip).GetAddressBytes();fixed(byte* sdp=sd)fixed(char* name="ZentaFen application protection"){var user=new FWP_BYTE_BLOB{size=(uint)sd.Length,data=sdp};var c=stackalloc FWPM_FILTER_CONDITION0[3];c[0]=Condition(PInvoke.FWPM_CONDITION_ALE_APP_ID,FWP_DATA_TYPE.FWP_BYTE_BLOB_TYPE);c[0].conditionValue.byteBlob=app;c[1]=Condition(PInvoke.FWPM_CONDITION_ALE_USER_ID,FWP_DATA_TYPE.FWP_SECURITY_DESCRIPTOR_TYPE);c[1].conditionValue.sd=&user;var address=new FWP_BYTE_ARRAY16();if(remote is not null){if(v6){for(var i=0;i<16;i++)address.byteArray16[i]=remote[i];c[2]=Condition(PInvoke.FWPM_CONDITION_IP_REMOTE_ADDRESS,FWP_DATA_TYPE.FWP_BYTE_ARRAY16_TYPE);c[2].conditionValue.byteArray16=&address;}else{c[2]=Condition(PInvoke.FWPM_CONDITION_IP_REMOTE_ADDRESS,FWP_DATA_TYPE.FWP_UINT32);c[2].conditionValue.uint32=BinaryPrimitives.ReadUInt32BigEndian(remote);}}
  var filter=new FWPM_FILTER0{filterKey=key,layerKey=Layer(v6),subLayerKey=SubLayer,numFilterConditions=remote is null?2u:3u,filterCondition=c,flags=remote is null?FWPM_FILTER_FLAGS.FWPM_FILTER_FLAG_PERSISTENT:FWPM_FILTER_FLAGS.FWPM_FILTER_FLAG_NONE};filter.displayData.name=name;filter.action.type=remote is null?FWP_ACTION_TYPE.FWP_ACTION_BLOCK:FWP_ACTION_TYPE.FWP_ACTION_PERMIT;filter.weight.type=FWP_DATA_TYPE.FWP_UINT8;filter.weight.uint8=remote is null?(byte)1:(byte)15;ulong id;Check(PInvoke.FwpmFilterAdd0(handle,&filter,null,&id));}}finally{Free(app);}}
}
