// Stand-in for the runtime client's COM type library (Siemens.MELBOURNE_Lib): the interfaces and enums
// RuntimeServer and AbstractNSEntryEnumerator implement and use, with their signatures. No behaviour.
using System;
using System.Collections;

namespace Siemens.MELBOURNE_Lib
{
    public enum tagNS2_MoveDirection
    {
        NS2_DOWN,
        NS2_UP,
        NS2_TO_ELEMENT
    }

    public enum NS2_FullNameConstants
    {
        NS2_AUTOMATION_NAME,
        NS2_SYMBOLIC_NAME
    }

    [Flags]
    public enum NS2_BrowseModeConstants
    {
        NS2_NOT_SET = 0,
        NS2_BROWSEMODE_NAMEABSOLUTE = 0,
        NS2_BROWSEMODE_NODE = 1,
        NS2_BROWSEMODE_LEAF = 2,
        NS2_BROWSEMODE_SORTCRITERIA = 4,
        NS2_BROWSEMODE_SORTORDERDESC = 8,
        NS2_BROWSEMODE_NAMERELATIVE = 16
    }

    public interface IReadVarAsyncCallback2
    {
        void OnDataChanged(object Values, object TimeStamps, object ClientHandles, object Qualities, object ServerInfos, object Errors);
    }

    public interface IWriteVarAsyncCallback2
    {
    }

    public interface IRegisterCallback2
    {
    }

    public interface INSEntries2
    {
        object AttributeIDs { get; set; }
        int Count { get; }
        object GetEnum();
        IEnumerator GetEnumerator();
        object this[int Index] { get; }
    }

    public interface INSInfo2
    {
        int ChangePosition(string ElementName, object ID, tagNS2_MoveDirection Direction);
        int GetDescription(string ElementName, object ID, int FullName, object AttributeIDs, out object Attributes, out object pErrors);
        int GetElementName(object RuntimeNames, out object ElementNames, out object IDs, out object pErrors);
        INSEntries2 GetNSEntries(string Filter, NS2_BrowseModeConstants Ordering, object SpecType, int AttributeID);
        int GetPosition(string ElementName, object ID, out string FullPath);
        int GetRuntimeName(object ElementNames, object IDs, int FullName, out object RuntimeNames, out object pErrors);
        int LookupVar(object ElementNames, object IDs, int FullName, out object ServerNames, out object absoluteAddresses, out object pErrors);
        int QueryAttributeIDs(string ElementName, object ID, int FullName, out object AttributeIDs, out object VarTypes, out object Descriptions);
        int RegisterForRequest(string Prefix, IRegisterCallback2 pCB, object pDisp, out int Cookie);
        int UnregisterForRequest(int Cookie);
    }

    public interface IVar2
    {
        int CalculateRequestRates(object RequestedUpdateRates, out object pRevisedUpdateRates);
        int Cancel(int ReqID);
        int LookupVariables(ref object ServerHandles, ref object pNames, out object pVarTypes, out object pAccessRights, out object pErrors);
        int ReadVar(object Names, object ServerHandles, short CacheDevice, out object pValues, out object pErrors, out object pQualities, out object pServerInfos, out object pTimeStamps);
        int ReadVarAsync(object Names, object ServerHandles, object ClientHandles, short CacheDevice, IReadVarAsyncCallback2 pCB, object pDisp, out int pReqID, out object pErrors);
        int ReadVarCyclic(object Names, object ServerHandles, object ClientHandles, IReadVarAsyncCallback2 pCB, object pDisp, object Deadbands, object RequestedUpdateRates, out object pRevisedUpdateRates, ref int pReqID, out object pErrors, object CriticalValues);
        int Remove(object ServerHandles, out object pErrors);
        int RemoveCyclicVariables(int ReqID, object Names, object ServerHandles, object ClientHandles, out object pErrors);
        int Resume(int ReqID);
        int Suspend(int ReqID);
        int WriteVar(object Names, object ServerHandles, object Values, out object pErrors);
        int WriteVarAsync(object Names, object ServerHandles, object ClientHandles, object Values, IWriteVarAsyncCallback2 pCB, object pDisp, out int pReqID, out object pErrors);
    }
}
