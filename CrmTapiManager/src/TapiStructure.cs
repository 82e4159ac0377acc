/*
 * Declares plain data carriers: value-type structs with public fields for phone-number settings,
 * entity ids, per-call state and protocol-update parameters, plus an enum of action kinds. None of
 * them has methods, so any rules on their contents are kept by the code that fills them.
 */
using System;
using System.Net.WebSockets;

namespace CrmTapiManager
{

    /// <summary>
    /// As a struct, each assignment copies all ten fields, and a default instance holds null
    /// strings and a maxleninternnumber of 0.
    /// </summary>
    public struct Telefondaten
    {
        public string prefixamt;
        public string prefixland;
        public string ortskennzahl;
        public string rufnummer;
        public string prefixInternational;
        public string prefixNational;
        public string noprotocol;
        public string nopopup;
        public string richtungskennzahl;
        public int maxleninternnumber;
    }

    public struct TapiProtocolFoundEntities
    {
        /// <summary>
        /// A Guid cannot be null, so an id that was never set reads as Guid.Empty.
        /// </summary>
        public Guid AccountId;
        public Guid ContactId;
        public Guid LeadId;

    }

    public struct TapiCall
    {
        public string tapiCallKey;
        public Guid ProtokollId;
        public TapiAction TapiAction;
        public string linestatus;
        /// <summary>
        /// Copying a TapiCall copies only this reference, so every copy points to the same
        /// WebSocket object.
        /// </summary>
        public WebSocket PhoneCallWebSocket;
    }


    public struct UpdateProtocolParams
    {
        public string Linename;
        public string Command;
        public System.Guid ProtocolId;
        public ClientKey Client;
    }

    /// <summary>
    /// Members are numbered from 0 in declaration order (ack is 0, connectorack is 1), so inserting
    /// or reordering members changes the numbers of all later ones.
    /// </summary>
    public enum TapiActionType
    {
        ack,
        connectorack,
        ready,
        tapilineerror,
        fault,
        abmelden,
        clientready,
        managerready,
        outcallerror,
        outcalldialerror,
        endoutcallerror,
        outcallsuccess,
        outcallbusy,
        initconnector,
        initoutcall,
        initincall,
        incall,
        outcall,
        connected,
        disconnected,
        hold,
        connectorbusy,
        inprogress,
        endcall,
        endoutcall,
        error,
        addline,
        addlineack,
        addlineerror,
        removeline,
        removealllines,
        removelineack,
        clientquit,
        connectorquit,
        telactquit,
        telactquitack,
        unknown,
        diagnosetest,
        connectortest,
        phonecalltest,
        phonecalltestack,
        connectortestack,
        incalltest,
        incalltestack,
        testack,
        exitpage,
        connectorstatus,
        connectorstatusack,
        xmlerror,
        newcrmfetch,
        newcrmfetchinitack,
        userchange,
        userchangeack,
        userchangeerror,
        newincallfetch,
        diagnose,
        diagnoseack,
        diagnosemessage,
        inverssearch,
        quickuserchangeinit,
        quickuserchange,
        quickuserchangeack,
        incallphonecall,
        incallphonecallack,
        incalluseractivedirectoryname,
        incalluseractivedirectorynameack,
        inittest,
        inittestack,
        listenertest,
        listenertestack
    }

}
