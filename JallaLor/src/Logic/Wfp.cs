using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows;
using JallaLor.Core.Wfp;
using static JallaLor.Core.Wfp.Fwpmtypes;

namespace JallaLor.Logic;

static class Wfp
{
    private static IntPtr _engineHandle = IntPtr.Zero;
    public static bool IsDnsReturned = true;
    public static bool IsEngineInitialized = false;


    #region FilterIdDataForLater
    private static ulong _allowDnsId = 0;
    private static ulong _allowDnsIdInbound = 0;
    
    private static ulong _blockDnsId = 0;
    private static ulong _blockDnsIdInbound = 0;

    private static ulong _allowToServer = 0;
    private static ulong _allowToServerInbound = 0;

    private static ulong _outboundId = 0;
    private static ulong _inboundId = 0;
    
    private static ulong _unDhcpId = 0;
    private static ulong _unDhcpInboundId = 0;

    private static ulong _lan = 0;
    private static ulong _lanInbound = 0;

    private static FWPM_SUBLAYER0_ _subLayer;
    #endregion


    #region WfpEngine

    /// <summary>
    /// Opening WFP filter engine and sublayer
    /// </summary>
    public static void OpenWfpEngine()
    {
        //Set session to dynamoc that means WFP will set filter and engine will close and won't save filters automatically
        IntPtr sessionp = StructToPtr(new FWPM_SESSION0_()
        {
            flags = Fwpmu.FWPM_SESSION_FLAG_DYNAMIC
        });


        //Open WFP engine with predefined settings
        uint openEngine = NativeMethods.FwpmEngineOpen0(null, Fwpmu.RPC_C_AUTHN_WINNT, IntPtr.Zero, sessionp, ref _engineHandle);
        Marshal.FreeHGlobal(sessionp);

        if (openEngine == Fwpmu.ERROR_SUCCESS)
        {
            IsEngineInitialized = true;
            Program.Log("Filter engine successfully opened!");

            //Define sublayer
            var subLayer = new FWPM_SUBLAYER0_();
            var guid = Guid.NewGuid();
            
            subLayer.subLayerKey = guid;
            
            subLayer.displayData.name = "JallaLorSublayer";
            subLayer.displayData.description = "SecureVP_Sublayer";
            
            subLayer.weight = 256;

            //Add that sublayer
            var addResult = NativeMethods.FwpmSubLayerAdd0(_engineHandle, ref subLayer, IntPtr.Zero);

            if (addResult == Fwpmu.ERROR_SUCCESS)
                _subLayer = subLayer;
            else
                Program.Log($"Sublayer wasn't added: {addResult}");

        }
        else
        {
            IsEngineInitialized = false;
            Program.Log($"Filter engine wasn't opened with result: {openEngine}");
        }
    }
    
    /// <summary>
    /// Close WFP filter engine and sublayer. Filters that added in dynamic mode are automatically deleted
    /// </summary>
    public static void CloseWfpEngine()
    {
        uint closeEngine = NativeMethods.FwpmEngineClose0(_engineHandle);

        if (closeEngine == Fwpmu.ERROR_SUCCESS)
        {
            IsEngineInitialized = false;
            Program.Log("Filter engine successfully closed!");
        }
        else
        {
            Program.Log($"Filter engine close result: {closeEngine}");
        }
    }

    #endregion


    #region Dns

    /// <summary>
    /// Block all dns requests but dns on VPN interface allow
    /// </summary>
    /// <param name="vpnInterfaceId">Index of vpn interface</param>
    /// <returns>True if all changes were successfully applied</returns>
    public static bool DnsBlockProcedure(uint vpnInterfaceId)
    {
        return UnblockDnsVpnInterfaceFilter(vpnInterfaceId)
        && UnblockDnsVpnInterfaceInboundFilter(vpnInterfaceId)
        && BlockDnsPortFilter()
        && BlockDnsPortInboundFilter();
    }

    /// <summary>
    /// Unblock all dns requests by delete filters
    /// </summary>
    /// <returns>True if filters were deleted</returns>
    public static bool DnsUnblockProcedure()
    {
        if(_blockDnsId != 0)
        {
            if (!DeleteBlockDnsPortFilter())
                return false;
        }

        if(_blockDnsIdInbound != 0)
        {
            if(!DeleteBlockDnsPortInboundFilter())
                return false;
        }

        if(_allowDnsId != 0)
        {
            if (!DeleteUnblockDnsVpnInterfaceFilter())
                return false;
        }

        if(_allowDnsIdInbound != 0)
        {
            if (!DeleteUnblockDnsVpnInterfaceInboundFilter())
                return false;
        }     

        return true;        
    }

    /// <summary>
    /// Adding filter that unblocks connection to dns only on specific interface
    /// </summary>
    /// <param name="vpnInterfaceId">VPN interface index</param>
    /// <returns>True if the filter was added</returns>
    private static bool UnblockDnsVpnInterfaceFilter(uint vpnInterfaceId)
    {
        Program.Log($"Current interface index is: {vpnInterfaceId}");

        FWPM_FILTER_CONDITION0_[] conditions = new FWPM_FILTER_CONDITION0_[2];

        //Condition on which the filter works — port equal 53
        conditions[0].fieldKey = Fwpmu.FWPM_CONDITION_IP_REMOTE_PORT; //This filter condition is set to the destination port of packets
        conditions[0].matchType = FWP_MATCH_TYPE_.FWP_MATCH_EQUAL; //Match type «FWP_MATCH_EQUAL» corresponds to the «equal to» comparison

        conditions[0].conditionValue.type = FWP_DATA_TYPE_.FWP_UINT16; //Dest port is uint16
        conditions[0].conditionValue.Union.uint16 = 53; //Dns port

        //Condition on which the filter works — vpn interface
        conditions[1].fieldKey = Fwpmu.FWPM_CONDITION_INTERFACE_INDEX;
        conditions[1].matchType = FWP_MATCH_TYPE_.FWP_MATCH_EQUAL;
        conditions[1].conditionValue.type = FWP_DATA_TYPE_.FWP_UINT32; //Index of interface is uint32
        conditions[1].conditionValue.Union.uint32 = vpnInterfaceId; //Vpn interface index

        //Allocating unmanaged memory for conditions structure
        IntPtr filterCondition = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_)) * 2);
        IntPtr curAddr = Environment.Is64BitOperatingSystem ? new IntPtr(filterCondition.ToInt64()) : new IntPtr(filterCondition.ToInt32());

        //Copying conditions structures to unmanaged memory
        foreach (var cond in conditions)
        {
            Marshal.StructureToPtr(cond, curAddr, true);
            curAddr = Environment.Is64BitOperatingSystem ? new IntPtr(curAddr.ToInt64() +
                Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_))) : new IntPtr(curAddr.ToInt32() + Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_)));
        }

        FWPM_FILTER0_ filter = new FWPM_FILTER0_(); // Structure that store filter data
        filter.displayData.name = "JallaLor DNS exception";
        filter.displayData.description = "Unblock dns on VPN interface";
        filter.layerKey = Fwpmu.FWPM_LAYER_ALE_AUTH_CONNECT_V4; //Layer to filter result
        filter.weight.type = FWP_DATA_TYPE_.FWP_UINT8;
        filter.weight.Union.int8 = 15;
        filter.numFilterConditions = 2;
        filter.filterCondition = filterCondition;
        filter.action.type = Fwpmu.FWP_ACTION_PERMIT; //Permiting this connection
        filter.Union.rawContext = 0;
        ulong filterIdp = 0; // WFP writes the 64-bit filter id here

        uint addFilter = NativeMethods.FwpmFilterAdd0(_engineHandle, ref filter, IntPtr.Zero, ref filterIdp);
        _allowDnsId = filterIdp;

        Marshal.FreeHGlobal(filterCondition);

        if (addFilter == Fwpmu.ERROR_SUCCESS)
        {
            Program.Log("DNS on VPN interface allowed successfully!");
            return true;
        }
        else
        {
            Program.Log($"DNS on VPN interface wasn't allowed: {addFilter}");
            MessageBox.Show("Error while blocking DNS", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    private static bool DeleteUnblockDnsVpnInterfaceFilter()
    {
        uint deleteFilterDns = NativeMethods.FwpmFilterDeleteById0(_engineHandle, _allowDnsId);
        _allowDnsId = 0;

        if (deleteFilterDns == Fwpmu.ERROR_SUCCESS)
        {
            Program.Log("Filter — successfully deleted vpn interface dns filter");
            return true;
        }
        else
        {
            Program.Log($"Filter — error while deleting vpn interface dns filter: {deleteFilterDns}");
            return false;
        }
    }

    private static bool UnblockDnsVpnInterfaceInboundFilter(uint vpnInterfaceId)
    {
        Program.Log($"Current interface index is: {vpnInterfaceId}");

        FWPM_FILTER_CONDITION0_[] conditions = new FWPM_FILTER_CONDITION0_[2];

        //Condition on which the filter works — port equal 53
        conditions[0].fieldKey = Fwpmu.FWPM_CONDITION_IP_REMOTE_PORT; //This filter condition is set to the destination port of packets
        conditions[0].matchType = FWP_MATCH_TYPE_.FWP_MATCH_EQUAL; //Match type «FWP_MATCH_EQUAL» corresponds to the «equal to» comparison

        conditions[0].conditionValue.type = FWP_DATA_TYPE_.FWP_UINT16; //Dest port is uint16
        conditions[0].conditionValue.Union.uint16 = 53; //Dns port

        //Condition on which the filter works — vpn interface
        conditions[1].fieldKey = Fwpmu.FWPM_CONDITION_INTERFACE_INDEX;
        conditions[1].matchType = FWP_MATCH_TYPE_.FWP_MATCH_EQUAL;
        conditions[1].conditionValue.type = FWP_DATA_TYPE_.FWP_UINT32; //Index of interface is uint32
        conditions[1].conditionValue.Union.uint32 = vpnInterfaceId; //Vpn interface index

        //Allocating unmanaged memory for conditions structure
        IntPtr filterCondition = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_)) * 2);
        IntPtr curAddr = Environment.Is64BitOperatingSystem ? new IntPtr(filterCondition.ToInt64()) : new IntPtr(filterCondition.ToInt32());

        //Copying conditions structures to unmanaged memory
        foreach (var cond in conditions)
        {
            Marshal.StructureToPtr(cond, curAddr, true);
            curAddr = Environment.Is64BitOperatingSystem ? new IntPtr(curAddr.ToInt64() +
                Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_))) : new IntPtr(curAddr.ToInt32() + Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_)));
        }

        FWPM_FILTER0_ filter = new FWPM_FILTER0_(); // Structure that store filter data
        filter.displayData.name = "JallaLor DNS exception (inbound)";
        filter.displayData.description = "Unblock dns on VPN interface (inbound)";
        filter.layerKey = Fwpmu.FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4; //Layer to filter result
        filter.weight.type = FWP_DATA_TYPE_.FWP_UINT8;
        filter.weight.Union.int8 = 15;
        filter.numFilterConditions = 2;
        filter.filterCondition = filterCondition;
        filter.action.type = Fwpmu.FWP_ACTION_PERMIT; //Permiting this connection
        filter.Union.rawContext = 0;
        ulong filterIdp = 0; // WFP writes the 64-bit filter id here

        uint addFilter = NativeMethods.FwpmFilterAdd0(_engineHandle, ref filter, IntPtr.Zero, ref filterIdp);
        _allowDnsIdInbound = filterIdp;

        Marshal.FreeHGlobal(filterCondition);

        if (addFilter == Fwpmu.ERROR_SUCCESS)
        {
            Program.Log("DNS on VPN (inbound) interface allowed successfully!");
            return true;
        }
        else
        {
            Program.Log($"DNS on VPN (inbound) interface wasn't allowed: {addFilter}");
            return false;
        }
    }
    
    private static bool DeleteUnblockDnsVpnInterfaceInboundFilter()
    {
        uint deleteFilterDns = NativeMethods.FwpmFilterDeleteById0(_engineHandle, _allowDnsIdInbound);
        _allowDnsIdInbound = 0;

        if (deleteFilterDns == Fwpmu.ERROR_SUCCESS)
        {
            Program.Log("Filter — successfully deleted vpn interface dns inbound filter");
            return true;
        }
        else
        {
            Program.Log($"Filter — error while deleting vpn interface dns inbound filter: {deleteFilterDns}");
            return false;
        }
    }

    /// <summary>
    /// Block all dns requests (all interfaces)
    /// </summary>
    /// <returns>True if filter was successfully added</returns>
    private static bool BlockDnsPortFilter()
    {
        FWPM_FILTER_CONDITION0_[] conditions = new FWPM_FILTER_CONDITION0_[1];

        //Condition on which the filter works — port equal 53
        conditions[0].fieldKey = Fwpmu.FWPM_CONDITION_IP_REMOTE_PORT; //This filter condition is set to the destination port of packets
        conditions[0].matchType = FWP_MATCH_TYPE_.FWP_MATCH_EQUAL; //Match type «FWP_MATCH_EQUAL» corresponds to the «equal to» comparison

        conditions[0].conditionValue.type = FWP_DATA_TYPE_.FWP_UINT16; //Dest port is uint16 in place of Union
        conditions[0].conditionValue.Union.uint16 = 53; //Dns port

        //Allocating unmanaged memory for conditions structure
        IntPtr filterCondition = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_)));
        IntPtr curAddr = Environment.Is64BitOperatingSystem ? new IntPtr(filterCondition.ToInt64()) : new IntPtr(filterCondition.ToInt32());

        //Copying conditions structures to unmanaged memory
        foreach (var cond in conditions)
        {
            Marshal.StructureToPtr(cond, curAddr, true);
            curAddr = Environment.Is64BitOperatingSystem ? new IntPtr(curAddr.ToInt64() +
                Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_))) : new IntPtr(curAddr.ToInt32() + Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_)));
        }

        FWPM_FILTER0_ filter = new FWPM_FILTER0_(); // Structure that store filter data
        filter.displayData.name = "JallaLor DNS main";
        filter.displayData.description = "Block all DNS requests";
        filter.layerKey = Fwpmu.FWPM_LAYER_ALE_AUTH_CONNECT_V4; //Layer to filter result
        filter.weight.type = FWP_DATA_TYPE_.FWP_UINT8;
        filter.weight.Union.int8 = 7;
        filter.numFilterConditions = 1;
        filter.filterCondition = filterCondition;
        filter.action.type = Fwpmu.FWP_ACTION_BLOCK; //Blocking this connection
        filter.flags = Fwpmtypes.FWPM_FILTER_FLAG_CLEAR_ACTION_RIGHT; //We are blocking dns so it cannot be overritten by PERMIT filter
        filter.Union.rawContext = 0;
        ulong filterIdp = 0; // WFP writes the 64-bit filter id here
        
        uint addFilter = NativeMethods.FwpmFilterAdd0(_engineHandle, ref filter, IntPtr.Zero, ref filterIdp);
        _blockDnsId = filterIdp;
        IsDnsReturned = false;

        Marshal.FreeHGlobal(filterCondition);

        if (addFilter == Fwpmu.ERROR_SUCCESS)
        {
            Program.Log("DNS blocked successfully");
            return true;
        }
        else
        {
            Program.Log($"DNS wasn't blocked: {addFilter}");
            return false;
        }
    }
    
    private static bool DeleteBlockDnsPortFilter()
    {
        uint deleteFilterDns = NativeMethods.FwpmFilterDeleteById0(_engineHandle, _blockDnsId);
        _blockDnsId = 0;
        IsDnsReturned = true;

        if (deleteFilterDns == Fwpmu.ERROR_SUCCESS)
        {
            Program.Log("Filter — successfully unblocked dns");
            return true;
        }
        else
        {
            Program.Log($"Filter — error while unblocking dns: {deleteFilterDns}");
            return false;
        }
    }

    /// <summary>
    /// Block all incoming dns requests (all interfaces)
    /// </summary>
    /// <returns>True if filter was successfully added</returns>
    private static bool BlockDnsPortInboundFilter()
    {
        FWPM_FILTER_CONDITION0_[] conditions = new FWPM_FILTER_CONDITION0_[1];

        //Condition on which the filter works — port equal 53
        conditions[0].fieldKey = Fwpmu.FWPM_CONDITION_IP_REMOTE_PORT; //This filter condition is set to the destination port of packets
        conditions[0].matchType = FWP_MATCH_TYPE_.FWP_MATCH_EQUAL; //Match type «FWP_MATCH_EQUAL» corresponds to the «equal to» comparison

        conditions[0].conditionValue.type = FWP_DATA_TYPE_.FWP_UINT16; //Dest port is uint16 in place of Union
        conditions[0].conditionValue.Union.uint16 = 53; //Dns port

        //Allocating unmanaged memory for conditions structure
        IntPtr filterCondition = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_)));
        IntPtr curAddr = Environment.Is64BitOperatingSystem ? new IntPtr(filterCondition.ToInt64()) : new IntPtr(filterCondition.ToInt32());

        //Copying conditions structures to unmanaged memory
        foreach (var cond in conditions)
        {
            Marshal.StructureToPtr(cond, curAddr, true);
            curAddr = Environment.Is64BitOperatingSystem ? new IntPtr(curAddr.ToInt64() +
                Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_))) : new IntPtr(curAddr.ToInt32() + Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_)));
        }

        FWPM_FILTER0_ filter = new FWPM_FILTER0_(); // Structure that store filter data
        filter.displayData.name = "JallaLor DNS main (inbound)";
        filter.displayData.description = "Block all DNS requests (inbound)";
        filter.layerKey = Fwpmu.FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4; //Layer to filter result
        filter.weight.type = FWP_DATA_TYPE_.FWP_UINT8;
        filter.weight.Union.int8 = 7;
        filter.numFilterConditions = 1;
        filter.filterCondition = filterCondition;
        filter.action.type = Fwpmu.FWP_ACTION_BLOCK; //Blocking this connection
        filter.flags = Fwpmtypes.FWPM_FILTER_FLAG_CLEAR_ACTION_RIGHT; //We are blocking dns so it cannot be overritten by PERMIT filter
        filter.Union.rawContext = 0;
        ulong filterIdp = 0; // WFP writes the 64-bit filter id here

        uint addFilter = NativeMethods.FwpmFilterAdd0(_engineHandle, ref filter, IntPtr.Zero, ref filterIdp);
        _blockDnsIdInbound = filterIdp;
        IsDnsReturned = false;

        Marshal.FreeHGlobal(filterCondition);

        if (addFilter == Fwpmu.ERROR_SUCCESS)
        {
            Program.Log("DNS (inbound) blocked successfully");
            return true;
        }
        else
        {
            Program.Log($"DNS (inbound) wasn't blocked: {addFilter}");
            return false;
        }
    }

    private static bool DeleteBlockDnsPortInboundFilter()
    {
        uint deleteFilterDns = NativeMethods.FwpmFilterDeleteById0(_engineHandle, _blockDnsIdInbound);
        _blockDnsIdInbound = 0;
        IsDnsReturned = true;

        if (deleteFilterDns == Fwpmu.ERROR_SUCCESS)
        {
            Program.Log("Filter — successfully unblocked dns (inbound)");
            return true;
        }
        else
        {
            Program.Log($"Filter — error while unblocking dns (inbound): {deleteFilterDns}");
            return false;
        }
    }

    #endregion

    

    #region GlobalTraffic

    /// <summary>
    /// Block all outbound and inbound traffic
    /// </summary>
    /// <param name="interfaceIndex">Index of vpn interface</param>
    /// <returns>True if changes were successfully applied</returns>
    public static bool BlockConnectionProcedure(uint interfaceIndex)
    {
        while (true)
        {
            if (IsEngineInitialized) //If engine was initialized - block connection
            {
                Program.Log($"Current interface index is: {interfaceIndex}");

                if (!BlockConnection(interfaceIndex)) //Block outbound traffic
                    return false;
                if (!BlockInboundTrafficFilter(interfaceIndex)) //Block inbound traffic
                    return false;

                if (!VpnState.IsDhcpEnabled)
                    return true;

                return UnblockDhcp() && DhcpInboundFilter();
            }
            else //If engine wasn't initialized - open engine. If it was opened, while statement will not be broken
            {
                OpenWfpEngine();

                if (!IsEngineInitialized)
                    break;
            }
        }
        return false;
    }

    /// <summary>
    /// Unblock outbound and inbound traffic by deleting filters
    /// </summary>
    /// <returns>True if filters were deleted</returns>
    public static bool UnblockConnectionProcedure()
    {
        //Delete filters by their ids
        if (_outboundId != 0 && !UnblockConnection())
            return false;
        if (_inboundId != 0 && !DeleteBlockInboundTrafficFilter())
            return false;
        if (_unDhcpId != 0 && !DeleteDhcpFilter())
            return false;
        if (_unDhcpInboundId != 0 && !DeleteDhcpInboundFilter())
            return false;

        return true;
    }

    /// <summary>
    /// Adding of filter that block all outboud traffic
    /// </summary>
    /// <param name="interfaceIndex">Index of vpn interface</param>
    /// <returns>True if filter was successfully added</returns>
    private static bool BlockConnection(uint interfaceIndex)
    {   
        IntPtr appId = IntPtr.Zero;
        NativeMethods.FwpmGetAppIdFromFileName0(ProgramState.ProgramPath + "\\jallalor.exe", ref appId);

        FWPM_FILTER_CONDITION0_[] conditions = new FWPM_FILTER_CONDITION0_[2];

        //Condition on which the filter works — interface
        conditions[0].fieldKey = Fwpmu.FWPM_CONDITION_INTERFACE_INDEX; //This filter condition is set to the interface from which was connection
        conditions[0].matchType = FWP_MATCH_TYPE_.FWP_MATCH_EQUAL; //Match type «FWP_MATCH_EQUAL» corresponds to the «equal to» comparison
        
        conditions[0].conditionValue.type = FWP_DATA_TYPE_.FWP_UINT32; //Interface index is uint32 in place of Union
        conditions[0].conditionValue.Union.uint32 = interfaceIndex; //Index of interface

        //Condition on which the filter works — app
        conditions[1].fieldKey = Fwpmu.FWPM_CONDITION_ALE_APP_ID; //App id from which was connection
        conditions[1].matchType = FWP_MATCH_TYPE_.FWP_MATCH_NOT_EQUAL; //Match type «FWP_MATCH_NOT_EQUAL» corresponds to the «not equal to» comparison
        
        conditions[1].conditionValue.type = FWP_DATA_TYPE_.FWP_BYTE_BLOB_TYPE; //App id is BYTE_BLOB in place of Union
        conditions[1].conditionValue.Union.byteBlob = appId; //Current app id

        //Allocating unmanaged memory for conditions structure
        IntPtr filterCondition = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_)) * 2);
        IntPtr curAddr = Environment.Is64BitOperatingSystem ? new IntPtr(filterCondition.ToInt64()) : new IntPtr(filterCondition.ToInt32());

        //Copying conditions structures to unmanaged memory
        foreach (var cond in conditions)
        {
            Marshal.StructureToPtr(cond, curAddr, true);
            curAddr = Environment.Is64BitOperatingSystem ? new IntPtr(curAddr.ToInt64() +
                Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_))) : new IntPtr(curAddr.ToInt32() + Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_)));
        }

        FWPM_FILTER0_ filter = new FWPM_FILTER0_(); // Structure that store filter data
        filter.displayData.name = "JallaLor Killswitch main";
        filter.displayData.description = "Block connection";
        filter.layerKey = Fwpmu.FWPM_LAYER_ALE_AUTH_CONNECT_V4; //Layer to filter result
        filter.subLayerKey = _subLayer.subLayerKey;
        filter.weight.type = FWP_DATA_TYPE_.FWP_UINT8;
        filter.weight.Union.int8 = 0; //Minimal weight
        filter.numFilterConditions = 2;
        filter.filterCondition = filterCondition;
        filter.action.type = Fwpmu.FWP_ACTION_BLOCK; //Blocking this connection
        filter.flags = Fwpmtypes.FWPM_FILTER_FLAG_CLEAR_ACTION_RIGHT; //We are blocking traffic so it cannot be overritten by PERMIT filter
        filter.Union.rawContext = 0;
        ulong filterIdp = 0; // WFP writes the 64-bit filter id here
        
        uint addFilter = NativeMethods.FwpmFilterAdd0(_engineHandle, ref filter, IntPtr.Zero, ref filterIdp);
        _outboundId = filterIdp;

        Marshal.FreeHGlobal(filterCondition);
        NativeMethods.FwpmFreeMemory0(ref appId);

        if (addFilter == Fwpmu.ERROR_SUCCESS)
        {
            Program.Log($"Filter — Outbound traffic successfully blocked");
            return true;

        }
        else
        {
            Program.Log($"Filter — error while blocking outbound traffic: {addFilter}");
            return false;
        }
    }

    private static bool UnblockConnection()
    {
        uint deleteFilterNotAllow = NativeMethods.FwpmFilterDeleteById0(_engineHandle, _outboundId);
        _outboundId = 0;

        if (deleteFilterNotAllow == Fwpmu.ERROR_SUCCESS)
        {
            Program.Log("Filter - Block outbound traffic filter successfully deleted");
            return true;

        }
        else
        {
            Program.Log($"Filter - Error while deleting block outbound traffic filter" + deleteFilterNotAllow);
            return false;
        }
    }

    private static bool BlockInboundTrafficFilter(uint interfaceIndex)
    {      
        IntPtr appId = IntPtr.Zero;
        NativeMethods.FwpmGetAppIdFromFileName0(ProgramState.ProgramPath + "\\jallalor.exe", ref appId);

        FWPM_FILTER_CONDITION0_[] conditions = new FWPM_FILTER_CONDITION0_[2];

        //Condition on which the filter works — interface
        conditions[0].fieldKey = Fwpmu.FWPM_CONDITION_INTERFACE_INDEX; //This filter condition is set to the interface to which was connection
        conditions[0].matchType = FWP_MATCH_TYPE_.FWP_MATCH_EQUAL; //Match type «FWP_MATCH_EQUAL» corresponds to the «equal to» comparison
        
        conditions[0].conditionValue.type = FWP_DATA_TYPE_.FWP_UINT32; //Interface index is uint32 in place of Union
        conditions[0].conditionValue.Union.uint32 = interfaceIndex; //Index of interface

        //Condition on which the filter works — app
        conditions[1].fieldKey = Fwpmu.FWPM_CONDITION_ALE_APP_ID; //App id from which was connection
        conditions[1].matchType = FWP_MATCH_TYPE_.FWP_MATCH_NOT_EQUAL; //Match type «FWP_MATCH_NOT_EQUAL» corresponds to the «not equal to» comparison
        
        conditions[1].conditionValue.type = FWP_DATA_TYPE_.FWP_BYTE_BLOB_TYPE; //App id is BYTE_BLOB in place of Union
        conditions[1].conditionValue.Union.byteBlob = appId; //Current app id

        //Allocating unmanaged memory for conditions structure
        IntPtr filterCondition = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_)) * 2);
        IntPtr curAddr = Environment.Is64BitOperatingSystem ? new IntPtr(filterCondition.ToInt64()) : new IntPtr(filterCondition.ToInt32());

        //Copying conditions structures to unmanaged memory
        foreach (var cond in conditions)
        {
            Marshal.StructureToPtr(cond, curAddr, true);
            curAddr = Environment.Is64BitOperatingSystem ? new IntPtr(curAddr.ToInt64() +
                Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_))) : new IntPtr(curAddr.ToInt32() + Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_)));
        }

        FWPM_FILTER0_ filter = new FWPM_FILTER0_(); // Structure that store filter data
        filter.displayData.name = "JallaLor Killswitch main (inbound)";
        filter.displayData.description = "Block inbound traffic (inbound)";
        filter.layerKey = Fwpmu.FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4; //Layer to filter result
        filter.weight.type = FWP_DATA_TYPE_.FWP_UINT8;
        filter.weight.Union.int8 = 0; //Minimal weight
        filter.numFilterConditions = 2;
        filter.filterCondition = filterCondition;
        filter.action.type = Fwpmu.FWP_ACTION_BLOCK; //Blocking this connection
        filter.flags = Fwpmtypes.FWPM_FILTER_FLAG_CLEAR_ACTION_RIGHT; //We are blocking traffic so it cannot be overritten by PERMIT filter
        filter.Union.rawContext = 0;
        ulong filterIdp = 0; // WFP writes the 64-bit filter id here
        
        uint addFilter = NativeMethods.FwpmFilterAdd0(_engineHandle, ref filter, IntPtr.Zero, ref filterIdp);
        _inboundId = filterIdp;

        Marshal.FreeHGlobal(filterCondition);
        NativeMethods.FwpmFreeMemory0(ref appId);

        if (addFilter == Fwpmu.ERROR_SUCCESS)
        {
            Program.Log($"Filter — Inbound traffic successfully blocked");
            return true;
        }
        else
        {
            Program.Log($"Filter — error while blocking inbound traffic: {addFilter}");
            return false;
        }
    }

    private static bool DeleteBlockInboundTrafficFilter()
    {
        uint deleteFilterNotAllow = NativeMethods.FwpmFilterDeleteById0(_engineHandle, _inboundId);
        _inboundId = 0;

        if (deleteFilterNotAllow == Fwpmu.ERROR_SUCCESS)
        {
            Program.Log("Filter - Block inbound traffic filter successfully deleted");
            return true;
        }
        else
        {
            Program.Log($"Filter - Error while deleting block inbound traffic filter" + deleteFilterNotAllow);
            return false;
        }
    }
    #endregion



    #region LanTraffic
    public static bool UnblockLanProcedure()
    {
        return UnblockLanFilter() && UnblockLanInboundFilter();
    }

    public static bool DeleteUnblockLanProcedure()
    {
        if (_lanInbound != 0 || _lan != 0)
        {
            if ((_lanInbound == 0 || DeleteUnblockLanInboundFilter()) && (_lan == 0 || DeleteUnblockLanFilter()))
                return true;
            else
                return false;
        }

        return true;
    }

    private static bool UnblockLanFilter()
    {
        VpnState.SetNetworkPrefix();
        FWP_V4_ADDR_AND_MASK_ subnet = new FWP_V4_ADDR_AND_MASK_()
        {
            addr = Ip.IpToHex(VpnState.NetworkPrefix),
            mask = Ip.IpToHex(VpnState.InternetInterfaceMask),
        };

        FWPM_FILTER_CONDITION0_[] conditions = new FWPM_FILTER_CONDITION0_[1];

        //Condition on which the filter works — remote ip
        conditions[0].fieldKey = Fwpmu.FWPM_CONDITION_IP_REMOTE_ADDRESS; //This filter condition is set to the remote address of packets
        conditions[0].matchType = FWP_MATCH_TYPE_.FWP_MATCH_EQUAL; //Match type «FWP_MATCH_EQUAL» corresponds to the «equal to» comparison

        conditions[0].conditionValue.type = FWP_DATA_TYPE_.FWP_V4_ADDR_MASK; //Remote address is IP, so it's v4 addr mask
        conditions[0].conditionValue.Union.v4AddrMask = StructToPtr(subnet); //Network prefix

        //Allocating unmanaged memory for conditions structure
        IntPtr filterCondition = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_)));
        IntPtr curAddr = Environment.Is64BitOperatingSystem ? new IntPtr(filterCondition.ToInt64()) : new IntPtr(filterCondition.ToInt32());

        //Copying conditions structures to unmanaged memory
        foreach (var cond in conditions)
        {
            Marshal.StructureToPtr(cond, curAddr, true);
            curAddr = Environment.Is64BitOperatingSystem ? new IntPtr(curAddr.ToInt64() +
                Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_))) : new IntPtr(curAddr.ToInt32() + Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_)));
        }

        FWPM_FILTER0_ filter = new FWPM_FILTER0_(); // Structure that store filter data
        filter.displayData.name = "JallaLor killswitch gateway exception";
        filter.displayData.description = "Allow connections to gateway";
        filter.layerKey = Fwpmu.FWPM_LAYER_ALE_AUTH_CONNECT_V4; //Layer to filter result
        filter.subLayerKey = _subLayer.subLayerKey;
        filter.weight.type = FWP_DATA_TYPE_.FWP_UINT8;
        filter.weight.Union.int8 = 7;
        filter.numFilterConditions = 1;
        filter.filterCondition = filterCondition;
        filter.action.type = Fwpmu.FWP_ACTION_PERMIT; //Permiting this connection
        filter.Union.rawContext = 0;
        ulong filterIdp = 0; // WFP writes the 64-bit filter id here

        uint addFilter = NativeMethods.FwpmFilterAdd0(_engineHandle, ref filter, IntPtr.Zero, ref filterIdp);
        _lan = filterIdp;

        Marshal.FreeHGlobal(filterCondition);
        Marshal.FreeHGlobal(conditions[0].conditionValue.Union.v4AddrMask);

        if (addFilter == Fwpmu.ERROR_SUCCESS)
        {
            Program.Log("Filter — successfully unblocked connection to gateway");
            return true;
        }
        else
        {
            Program.Log("Filter — error while unblocking connection to gateway: " + addFilter);
            return false;
        }
    }

    private static bool DeleteUnblockLanFilter()
    {
        uint deleteResult = NativeMethods.FwpmFilterDeleteById0(_engineHandle, _lan);
        _lan = 0;

        if (deleteResult == Fwpmu.ERROR_SUCCESS)
        {
            Program.Log("Filter — successfully deleted unblock lan filter");
            return true;
        }
        else
        {
            Program.Log("Filter — error while deleted unblock lan filter: " + deleteResult);
            return false;
        }
    }

    private static bool UnblockLanInboundFilter()
    {
        FWP_V4_ADDR_AND_MASK_ subnet = new FWP_V4_ADDR_AND_MASK_()
        {
            addr = Ip.IpToHex(VpnState.NetworkPrefix),
            mask = Ip.IpToHex(VpnState.InternetInterfaceMask),
        };

        FWPM_FILTER_CONDITION0_[] conditions = new FWPM_FILTER_CONDITION0_[1];

        //Condition on which the filter works — remote ip
        conditions[0].fieldKey = Fwpmu.FWPM_CONDITION_IP_REMOTE_ADDRESS; //This filter condition is set to the remote address of packets
        conditions[0].matchType = FWP_MATCH_TYPE_.FWP_MATCH_EQUAL; //Match type «FWP_MATCH_EQUAL» corresponds to the «equal to» comparison

        conditions[0].conditionValue.type = FWP_DATA_TYPE_.FWP_V4_ADDR_MASK; //Remote address is IP, so it's v4 addr mask
        conditions[0].conditionValue.Union.v4AddrMask = StructToPtr(subnet); //Network prefix

        //Allocating unmanaged memory for conditions structure
        IntPtr filterCondition = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_)));
        IntPtr curAddr = Environment.Is64BitOperatingSystem ? new IntPtr(filterCondition.ToInt64()) : new IntPtr(filterCondition.ToInt32());

        //Copying conditions structures to unmanaged memory
        foreach (var cond in conditions)
        {
            Marshal.StructureToPtr(cond, curAddr, true);
            curAddr = Environment.Is64BitOperatingSystem ? new IntPtr(curAddr.ToInt64() +
                Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_))) : new IntPtr(curAddr.ToInt32() + Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_)));
        }

        FWPM_FILTER0_ filter = new FWPM_FILTER0_(); // Structure that store filter data
        filter.displayData.name = "JallaLor killswitch gateway exception inbound";
        filter.displayData.description = "Allow connections to gateway inbound";
        filter.layerKey = Fwpmu.FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4; //Layer to filter result
        filter.weight.type = FWP_DATA_TYPE_.FWP_UINT8;
        filter.weight.Union.int8 = 7;
        filter.numFilterConditions = 1;
        filter.filterCondition = filterCondition;
        filter.action.type = Fwpmu.FWP_ACTION_PERMIT; //Permiting this connection
        filter.Union.rawContext = 0;
        ulong filterIdp = 0; // WFP writes the 64-bit filter id here

        uint addFilter = NativeMethods.FwpmFilterAdd0(_engineHandle, ref filter, IntPtr.Zero, ref filterIdp);
        _lanInbound = filterIdp;

        Marshal.FreeHGlobal(filterCondition);
        Marshal.FreeHGlobal(conditions[0].conditionValue.Union.v4AddrMask);

        if (addFilter == Fwpmu.ERROR_SUCCESS)
        {
            Program.Log("Filter — successfully unblocked inbound connection to LAN");
            return true;
        }
        else
        {
            Program.Log("Filter — error while unblocking inbound connection to LAN: " + addFilter);
            return false;
        }
    }

    private static bool DeleteUnblockLanInboundFilter()
    {
        uint deleteResult = NativeMethods.FwpmFilterDeleteById0(_engineHandle, _lanInbound);
        _lanInbound = 0;

        if (deleteResult == Fwpmu.ERROR_SUCCESS)
        {
            Program.Log("Filter — successfully deleted unblock lan inbound filter");
            return true;
        }
        else
        {
            Program.Log("Filter — error while deleted unblock lan inbound filter: " + deleteResult);
            return false;
        }
    }
    #endregion



    #region ConnectionToServer
    public static bool UnblockConnectionToServerProcedure(string serverAddressString, uint interfaceIndex)
    {    
        return UnblockConnectionToServerFilter(serverAddressString) && UnblockConnectionToServerInboundFilter(serverAddressString);   
    }

    public static bool DeleteUnblockConnectionToServerProcedure()
    {
         return (_allowToServerInbound == 0 || DeleteUnblockConnectionToServerInboundFilter()) && (_allowToServer == 0 || DeleteUnblockConnectionToServerFilter());
    }

    private static bool UnblockConnectionToServerFilter(string serverAddressString)
    {
        FWP_V4_ADDR_AND_MASK_ serverAddress = new FWP_V4_ADDR_AND_MASK_()
        {
            addr = Ip.IpToHex(serverAddressString),
            mask = 0xFFFF_FFFF,
        };

        FWPM_FILTER_CONDITION0_[] conditions = new FWPM_FILTER_CONDITION0_[1];

        //Condition on which the filter works — remote ip
        conditions[0].fieldKey = Fwpmu.FWPM_CONDITION_IP_REMOTE_ADDRESS; //This filter condition is set to the destination address of packets
        conditions[0].matchType = FWP_MATCH_TYPE_.FWP_MATCH_EQUAL; //Match type «FWP_MATCH_EQUAL» corresponds to the «equal to» comparison

        conditions[0].conditionValue.type = FWP_DATA_TYPE_.FWP_V4_ADDR_MASK; //Remote address is IP, so it's v4 addr mask
        conditions[0].conditionValue.Union.v4AddrMask = StructToPtr(serverAddress); //Server address

        //Allocating unmanaged memory for conditions structure
        IntPtr filterCondition = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_)));
        IntPtr curAddr = Environment.Is64BitOperatingSystem ? new IntPtr(filterCondition.ToInt64()) : new IntPtr(filterCondition.ToInt32());

        //Copying conditions structures to unmanaged memory
        foreach (var cond in conditions)
        {
            Marshal.StructureToPtr(cond, curAddr, true);
            curAddr = Environment.Is64BitOperatingSystem ? new IntPtr(curAddr.ToInt64() +
                Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_))) : new IntPtr(curAddr.ToInt32() + Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_)));
        }

        FWPM_FILTER0_ filter = new FWPM_FILTER0_(); // Structure that store filter data
        filter.displayData.name = "JallaLor killswitch server exception";
        filter.displayData.description = "Allow connections to server";
        filter.layerKey = Fwpmu.FWPM_LAYER_ALE_AUTH_CONNECT_V4; //Layer to filter result
        filter.subLayerKey = _subLayer.subLayerKey;
        filter.weight.type = FWP_DATA_TYPE_.FWP_UINT8;
        filter.weight.Union.int8 = 4;
        filter.numFilterConditions = 1;
        filter.filterCondition = filterCondition;
        filter.action.type = Fwpmu.FWP_ACTION_PERMIT; //Permiting this connection
        filter.Union.rawContext = 0;
        ulong filterIdp = 0; // WFP writes the 64-bit filter id here

        uint addFilter = NativeMethods.FwpmFilterAdd0(_engineHandle, ref filter, IntPtr.Zero, ref filterIdp);
        _allowToServer = filterIdp;

        Marshal.FreeHGlobal(filterCondition);
        Marshal.FreeHGlobal(conditions[0].conditionValue.Union.v4AddrMask);

        if (addFilter == Fwpmu.ERROR_SUCCESS)
        {
            Program.Log("Filter — successfully unblocked connection to server");
            return true;

        }
        else
        {
            Program.Log("Filter — error while unblocking connection to server: " + addFilter);
            return false;
        }
    }

    private static bool DeleteUnblockConnectionToServerFilter()
    {
        uint deleteResult = NativeMethods.FwpmFilterDeleteById0(_engineHandle, _allowToServer);
        _allowToServer = 0;

        if (deleteResult == Fwpmu.ERROR_SUCCESS)
        {
            Program.Log("Filter — successfully deleted connection to server filter");
            return true;
        }
        else
        {
            Program.Log("Filter — error while deleted connection to server filter: " + deleteResult);
            return false;
        }
    }

    private static bool UnblockConnectionToServerInboundFilter(string serverAddressString)
    {
        FWP_V4_ADDR_AND_MASK_ serverAddress = new FWP_V4_ADDR_AND_MASK_()
        {
            addr = Ip.IpToHex(serverAddressString),
            mask = 0xFFFF_FFFF,
        };

        FWPM_FILTER_CONDITION0_[] conditions = new FWPM_FILTER_CONDITION0_[1];

        //Condition on which the filter works — remote ip
        conditions[0].fieldKey = Fwpmu.FWPM_CONDITION_IP_REMOTE_ADDRESS; //This filter condition is set to the destination address of packets
        conditions[0].matchType = FWP_MATCH_TYPE_.FWP_MATCH_EQUAL; //Match type «FWP_MATCH_EQUAL» corresponds to the «equal to» comparison

        conditions[0].conditionValue.type = FWP_DATA_TYPE_.FWP_V4_ADDR_MASK; //Remote address is IP, so it's v4 addr mask
        conditions[0].conditionValue.Union.v4AddrMask = StructToPtr(serverAddress); //Server address

        //Allocating unmanaged memory for conditions structure
        IntPtr filterCondition = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_)));
        IntPtr curAddr = Environment.Is64BitOperatingSystem ? new IntPtr(filterCondition.ToInt64()) : new IntPtr(filterCondition.ToInt32());

        //Copying conditions structures to unmanaged memory
        foreach (var cond in conditions)
        {
            Marshal.StructureToPtr(cond, curAddr, true);
            curAddr = Environment.Is64BitOperatingSystem ? new IntPtr(curAddr.ToInt64() +
                Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_))) : new IntPtr(curAddr.ToInt32() + Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_)));
        }

        FWPM_FILTER0_ filter = new FWPM_FILTER0_(); // Structure that store filter data
        filter.displayData.name = "JallaLor killswitch server exception (inbound)";
        filter.displayData.description = "Allow connections to server (inbound)";
        filter.layerKey = Fwpmu.FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4; //Layer to filter result
        filter.weight.type = FWP_DATA_TYPE_.FWP_UINT8;
        filter.weight.Union.int8 = 4;
        filter.numFilterConditions = 1;
        filter.filterCondition = filterCondition;
        filter.action.type = Fwpmu.FWP_ACTION_PERMIT; //Permiting this connection
        filter.Union.rawContext = 0;
        ulong filterIdp = 0; // WFP writes the 64-bit filter id here

        uint addFilter = NativeMethods.FwpmFilterAdd0(_engineHandle, ref filter, IntPtr.Zero, ref filterIdp);
        _allowToServerInbound = filterIdp;

        Marshal.FreeHGlobal(filterCondition);
        Marshal.FreeHGlobal(conditions[0].conditionValue.Union.v4AddrMask);

        if (addFilter == Fwpmu.ERROR_SUCCESS)
        {
            Program.Log("Filter — successfully unblocked inbound connection to server");
            return true;

        }
        else
        {
            Program.Log("Filter — error while unblocking inbound connection to server: " + addFilter);
            return false;
        }
    }

    private static bool DeleteUnblockConnectionToServerInboundFilter()
    {
        uint deleteResult = NativeMethods.FwpmFilterDeleteById0(_engineHandle, _allowToServerInbound);
        _allowToServerInbound = 0;

        if (deleteResult == Fwpmu.ERROR_SUCCESS)
        {
            Program.Log("Filter — successfully deleted connection to server filter");
            return true;
        }
        else
        {
            Program.Log("Filter — error while deleted connection to server filter: " + deleteResult);
            return false;
        }
    }
    #endregion



    #region Dhcp
    private static bool UnblockDhcp()
    {
        FWPM_FILTER_CONDITION0_[] conditions = new FWPM_FILTER_CONDITION0_[3];

        //Condition on which the filter works — protocol
        conditions[0].fieldKey = Fwpmu.FWPM_CONDITION_IP_PROTOCOL; //This filter condition is set to the protocol of packets
        conditions[0].matchType = FWP_MATCH_TYPE_.FWP_MATCH_EQUAL; //Match type «FWP_MATCH_EQUAL» corresponds to the «equal to» comparison

        conditions[0].conditionValue.type = FWP_DATA_TYPE_.FWP_UINT8;
        conditions[0].conditionValue.Union.uint8 = 0x11; //UDP protocol

        //Condition on which the filter works — port 67
        conditions[1].fieldKey = Fwpmu.FWPM_CONDITION_IP_REMOTE_PORT; //This filter condition is set to the remote port of packets
        conditions[1].matchType = FWP_MATCH_TYPE_.FWP_MATCH_EQUAL; //Match type «FWP_MATCH_EQUAL» corresponds to the «equal to» comparison

        conditions[1].conditionValue.type = FWP_DATA_TYPE_.FWP_UINT16;
        conditions[1].conditionValue.Union.uint16 = 0x43; //Port 67 remote
    
        //Condition on which the filter works — port 68
        conditions[2].fieldKey = Fwpmu.FWPM_CONDITION_IP_REMOTE_PORT; //This filter condition is set to the remote port of packets
        conditions[2].matchType = FWP_MATCH_TYPE_.FWP_MATCH_EQUAL; //Match type «FWP_MATCH_EQUAL» corresponds to the «equal to» comparison

        conditions[2].conditionValue.type = FWP_DATA_TYPE_.FWP_UINT16;
        conditions[2].conditionValue.Union.uint16 = 0x44; //Port 68 remote

        //Allocating unmanaged memory for conditions structure
        IntPtr filterCondition = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_)) * 3);
        IntPtr curAddr = Environment.Is64BitOperatingSystem ? new IntPtr(filterCondition.ToInt64()) : new IntPtr(filterCondition.ToInt32());

        //Copying conditions structures to unmanaged memory
        foreach (var cond in conditions)
        {
            Marshal.StructureToPtr(cond, curAddr, true);
            curAddr = Environment.Is64BitOperatingSystem ? new IntPtr(curAddr.ToInt64() +
                Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_))) : new IntPtr(curAddr.ToInt32() + Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_)));
        }

        FWPM_FILTER0_ filter = new FWPM_FILTER0_(); // Structure that store filter data
        filter.displayData.name = "JallaLor Killswitch unblock DHCP";
        filter.displayData.description = "Unblock DHCP";
        filter.layerKey = Fwpmu.FWPM_LAYER_ALE_AUTH_CONNECT_V4; //Layer to filter result
        filter.subLayerKey = _subLayer.subLayerKey;
        filter.weight.type = FWP_DATA_TYPE_.FWP_UINT8;
        filter.weight.Union.int8 = 1;
        filter.numFilterConditions = 3;
        filter.filterCondition = filterCondition;
        filter.action.type = Fwpmu.FWP_ACTION_PERMIT; //Permiting dhcp
        filter.Union.rawContext = 0;
        ulong filterIdp = 0; // WFP writes the 64-bit filter id here

        uint addFilter = NativeMethods.FwpmFilterAdd0(_engineHandle, ref filter, IntPtr.Zero, ref filterIdp);
        _unDhcpId = filterIdp;

        Marshal.FreeHGlobal(filterCondition);

        if (addFilter == Fwpmu.ERROR_SUCCESS)
        {
            Program.Log("Filter — DHCP successfully unblocked");
            return true;

        }
        else
        {
            Program.Log("Filter — Error while unblocking DHCP" + addFilter);
            return false;
        }
    }

    static bool DeleteDhcpFilter()
    {
        uint deleteResult = NativeMethods.FwpmFilterDeleteById0(_engineHandle, _unDhcpId);
        _unDhcpId = 0;

        if (deleteResult == Fwpmu.ERROR_SUCCESS)
        {
            Program.Log("Filter - Unblock DHCP filter successfully deleted");
            return true;
        }
        else
        {
            Program.Log("Filter - Error while deleting unblock DHCP filter" + deleteResult);
            return false;
        }
    }
    
    private static bool DhcpInboundFilter()
    {
        FWPM_FILTER_CONDITION0_[] conditions = new FWPM_FILTER_CONDITION0_[3];

        //Condition on which the filter works — protocol
        conditions[0].fieldKey = Fwpmu.FWPM_CONDITION_IP_PROTOCOL; //This filter condition is set to the protocol of packets
        conditions[0].matchType = FWP_MATCH_TYPE_.FWP_MATCH_EQUAL; //Match type «FWP_MATCH_EQUAL» corresponds to the «equal to» comparison

        conditions[0].conditionValue.type = FWP_DATA_TYPE_.FWP_UINT8; //Protocol 0x11 is UINT8
        conditions[0].conditionValue.Union.uint8 = 0x11; //UDP protocol

        //Condition on which the filter works — port 67
        conditions[1].fieldKey = Fwpmu.FWPM_CONDITION_IP_REMOTE_PORT; //This filter condition is set to the remote port of packets
        conditions[1].matchType = FWP_MATCH_TYPE_.FWP_MATCH_EQUAL; //Match type «FWP_MATCH_EQUAL» corresponds to the «equal to» comparison

        conditions[1].conditionValue.type = FWP_DATA_TYPE_.FWP_UINT16; //Port is UINT16
        conditions[1].conditionValue.Union.uint16 = 0x43; //Port 67 remote

        //Condition on which the filter works — port 68
        conditions[2].fieldKey = Fwpmu.FWPM_CONDITION_IP_REMOTE_PORT; //This filter condition is set to the remote port of packets
        conditions[2].matchType = FWP_MATCH_TYPE_.FWP_MATCH_EQUAL; //Match type «FWP_MATCH_EQUAL» corresponds to the «equal to» comparison

        conditions[2].conditionValue.type = FWP_DATA_TYPE_.FWP_UINT16; //Port is UINT16
        conditions[2].conditionValue.Union.uint16 = 0x44; //Port 68 remote

        //Allocating unmanaged memory for conditions structure
        IntPtr filterCondition = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_)) * 3);
        IntPtr curAddr = Environment.Is64BitOperatingSystem ? new IntPtr(filterCondition.ToInt64()) : new IntPtr(filterCondition.ToInt32());

        //Copying conditions structures to unmanaged memory
        foreach (var cond in conditions)
        {
            Marshal.StructureToPtr(cond, curAddr, true);
            curAddr = Environment.Is64BitOperatingSystem ? new IntPtr(curAddr.ToInt64() +
                Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_))) : new IntPtr(curAddr.ToInt32() + Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0_)));
        }

        FWPM_FILTER0_ filter = new FWPM_FILTER0_(); // Structure that store filter data
        filter.displayData.name = "JallaLor Killswitch unblock DHCP (inbound)";
        filter.displayData.description = "Unblock DHCP (inbound)";
        filter.layerKey = Fwpmu.FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4; //Layer to filter result
        filter.weight.type = FWP_DATA_TYPE_.FWP_UINT8;
        filter.weight.Union.int8 = 1;
        filter.numFilterConditions = 3;
        filter.filterCondition = filterCondition;
        filter.action.type = Fwpmu.FWP_ACTION_PERMIT; //Permiting dhcp
        filter.Union.rawContext = 0;
        ulong filterIdp = 0; // WFP writes the 64-bit filter id here

        uint addFilter = NativeMethods.FwpmFilterAdd0(_engineHandle, ref filter, IntPtr.Zero, ref filterIdp);
        _unDhcpInboundId = filterIdp;

        Marshal.FreeHGlobal(filterCondition);

        if (addFilter == Fwpmu.ERROR_SUCCESS)
        {
            Program.Log("Filter — DHCP inbound successfully unblocked");
            return true;

        }
        else
        {
            Program.Log("Filter — Error while unblocking DHCP inbound" + addFilter);
            return false;
        }
    }

    static bool DeleteDhcpInboundFilter()
    {
        uint deleteResult = NativeMethods.FwpmFilterDeleteById0(_engineHandle, _unDhcpInboundId);
        _unDhcpInboundId = 0;

        if (deleteResult == Fwpmu.ERROR_SUCCESS)
        {
            Program.Log("Filter - Unblock DHCP inbound traffic filter successfully deleted");
            return true;
        }
        else
        {
            Program.Log("Filter - Error while deleting unblock DHCP inbound traffic filter" + deleteResult);
            return false;
        }
    }
    #endregion  
    
    /// <summary>
    /// Converts struct to proper pointer to use in WFP functions
    /// </summary>
    static IntPtr StructToPtr(object structure)
    {
        IntPtr structPtr = Marshal.AllocHGlobal(Marshal.SizeOf(structure));

        Marshal.StructureToPtr(structure, structPtr, false);

        return structPtr;
    }
}
