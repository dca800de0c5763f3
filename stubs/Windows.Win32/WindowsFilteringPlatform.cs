// Stand-in for the Windows Filtering Platform interop that the CsWin32 source generator
// (Microsoft.Windows.CsWin32) would emit for WfpPolicy; that package is not served here. Only the
// members WfpPolicy uses, by the names it uses, laid out as the Windows SDK (fwpmtypes.h,
// fwptypes.h, fwpmu.h) defines them for 64-bit Windows. The functions are the real fwpuclnt.dll
// exports, so they work on Windows and fail to load elsewhere.
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.NetworkManagement.WindowsFilteringPlatform;

namespace Windows.Win32.Foundation
{
    /// <summary>A pointer to a constant, null-terminated UTF-16 string.</summary>
    public readonly unsafe struct PCWSTR(char* value)
    {
        public readonly char* Value = value;
    }
}

namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    /// <summary>An open session to the filter engine.</summary>
    public struct FWPM_ENGINE_HANDLE
    {
        public nint Value;
        public readonly bool IsNull => Value == 0;
    }

    /// <summary>
    /// Only some values are declared in this stub. The Windows SDK enum also has others, such as
    /// FWP_UINT16 (2) and FWP_UINT64 (4).
    /// </summary>
    public enum FWP_DATA_TYPE
    {
        FWP_EMPTY = 0,
        FWP_UINT8 = 1,
        FWP_UINT32 = 3,
        FWP_BYTE_ARRAY16_TYPE = 11,
        FWP_BYTE_BLOB_TYPE = 12,
        FWP_SECURITY_DESCRIPTOR_TYPE = 14,
    }

    public enum FWP_MATCH_TYPE
    {
        FWP_MATCH_EQUAL = 0,
    }

    /// <summary>Both actions carry FWP_ACTION_FLAG_TERMINATING (0x1000).</summary>
    public enum FWP_ACTION_TYPE : uint
    {
        FWP_ACTION_BLOCK = 0x1001,
        FWP_ACTION_PERMIT = 0x1002,
    }

    [Flags]
    public enum FWPM_FILTER_FLAGS : uint
    {
        FWPM_FILTER_FLAG_NONE = 0,
        FWPM_FILTER_FLAG_PERSISTENT = 0x1,
    }

    public unsafe struct FWP_BYTE_BLOB
    {
        public uint size;
        public byte* data;
    }

    public unsafe struct FWP_BYTE_ARRAY16
    {
        public fixed byte byteArray16[16];
    }

    public unsafe struct FWPM_DISPLAY_DATA0
    {
        public char* name;
        public char* description;
    }

    /// <summary>The type, then the union, read directly as the code names its members.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    public unsafe struct FWP_VALUE0
    {
        /// <summary>
        /// Only the uint8 and uint32 union members are declared here. In the SDK, the union also
        /// holds 64-bit integers and pointers at offset 8.
        /// </summary>
        [FieldOffset(0)] public FWP_DATA_TYPE type;
        [FieldOffset(8)] public byte uint8;
        [FieldOffset(8)] public uint uint32;
    }

    [StructLayout(LayoutKind.Explicit, Size = 16)]
    public unsafe struct FWP_CONDITION_VALUE0
    {
        [FieldOffset(0)] public FWP_DATA_TYPE type;
        [FieldOffset(8)] public uint uint32;
        [FieldOffset(8)] public FWP_BYTE_ARRAY16* byteArray16;
        [FieldOffset(8)] public FWP_BYTE_BLOB* byteBlob;
        [FieldOffset(8)] public FWP_BYTE_BLOB* sd;
    }

    public struct FWPM_FILTER_CONDITION0
    {
        public Guid fieldKey;
        public FWP_MATCH_TYPE matchType;
        public FWP_CONDITION_VALUE0 conditionValue;
    }

    /// <summary>The union of filterType and calloutKey is one GUID.</summary>
    public struct FWPM_ACTION0
    {
        public FWP_ACTION_TYPE type;
        public Guid filterType;
    }

    /// <summary>The union of rawContext and providerContextKey.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    public struct FWPM_FILTER0_CONTEXT
    {
        [FieldOffset(0)] public ulong rawContext;
        [FieldOffset(0)] public Guid providerContextKey;
    }

    public unsafe struct FWPM_FILTER0
    {
        public Guid filterKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public FWPM_FILTER_FLAGS flags;
        public Guid* providerKey;
        public FWP_BYTE_BLOB providerData;
        public Guid layerKey;
        public Guid subLayerKey;
        public FWP_VALUE0 weight;
        public uint numFilterConditions;
        public FWPM_FILTER_CONDITION0* filterCondition;
        public FWPM_ACTION0 action;
        public FWPM_FILTER0_CONTEXT context;
        public Guid* reserved;
        public ulong filterId;
        public FWP_VALUE0 effectiveWeight;
    }

    public unsafe struct FWPM_SUBLAYER0
    {
        public Guid subLayerKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public uint flags;
        public Guid* providerKey;
        public FWP_BYTE_BLOB providerData;
        public ushort weight;
    }

    public unsafe struct FWPM_SESSION0
    {
        public Guid sessionKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public uint flags;
        public uint txnWaitTimeoutInMSec;
        public uint processId;
        public void* sid;
        public char* username;
        public int kernelMode;
    }
}

namespace Windows.Win32
{
    public static unsafe partial class PInvoke
    {
        public static readonly Guid FWPM_LAYER_ALE_AUTH_CONNECT_V4 = new("c38d57d1-05a7-4c33-904f-7fbceee60e82");
        public static readonly Guid FWPM_LAYER_ALE_AUTH_CONNECT_V6 = new("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");
        public static readonly Guid FWPM_CONDITION_ALE_APP_ID = new("d78e1e87-8644-4ea5-9437-d809ecefc971");
        public static readonly Guid FWPM_CONDITION_ALE_USER_ID = new("af043a0a-b34d-4f86-979c-c90371af6e66");
        public static readonly Guid FWPM_CONDITION_IP_REMOTE_ADDRESS = new("b235ae9a-1d64-49b8-a44c-5ff3d9095045");

        [DllImport("fwpuclnt.dll", ExactSpelling = true)]
        public static extern uint FwpmEngineOpen0(PCWSTR serverName, uint authnService, void* authIdentity, FWPM_SESSION0* session, FWPM_ENGINE_HANDLE* engineHandle);
        [DllImport("fwpuclnt.dll", ExactSpelling = true)]
        public static extern uint FwpmEngineClose0(FWPM_ENGINE_HANDLE engineHandle);
        [DllImport("fwpuclnt.dll", ExactSpelling = true)]
        public static extern uint FwpmSubLayerAdd0(FWPM_ENGINE_HANDLE engineHandle, FWPM_SUBLAYER0* subLayer, void* sd);
        [DllImport("fwpuclnt.dll", ExactSpelling = true)]
        public static extern uint FwpmFilterAdd0(FWPM_ENGINE_HANDLE engineHandle, FWPM_FILTER0* filter, void* sd, ulong* id);
        [DllImport("fwpuclnt.dll", ExactSpelling = true)]
        public static extern uint FwpmFilterDeleteByKey0(FWPM_ENGINE_HANDLE engineHandle, Guid* key);
        [DllImport("fwpuclnt.dll", ExactSpelling = true)]
        public static extern uint FwpmFilterGetByKey0(FWPM_ENGINE_HANDLE engineHandle, Guid* key, FWPM_FILTER0** filter);
        [DllImport("fwpuclnt.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern uint FwpmGetAppIdFromFileName0(char* fileName, FWP_BYTE_BLOB** appId);
        [DllImport("fwpuclnt.dll", ExactSpelling = true)]
        public static extern void FwpmFreeMemory0(void** p);
        [DllImport("fwpuclnt.dll", ExactSpelling = true)]
        public static extern uint FwpmTransactionBegin0(FWPM_ENGINE_HANDLE engineHandle, uint flags);
        [DllImport("fwpuclnt.dll", ExactSpelling = true)]
        public static extern uint FwpmTransactionCommit0(FWPM_ENGINE_HANDLE engineHandle);
        [DllImport("fwpuclnt.dll", ExactSpelling = true)]
        public static extern uint FwpmTransactionAbort0(FWPM_ENGINE_HANDLE engineHandle);
    }
}
