/*
 * Lists the results that ISbaFwManager operations return. Success is 0, and each later member
 * takes the next integer in order, so Expired is 1 and WsManInternalError is 27. Inserting or
 * reordering members changes the numbers of those after them, which matters wherever a status is
 * stored or passed as an integer.
 */
namespace SynoLor
{
    /// <summary>
    /// Result of a firmware manager operation.
    /// </summary>
    public enum Status
    {
        Success = 0,
        Expired,
        UnAuthorizedSystemUser,
        UnAuthorizedSbaFwUser,
        InsufficientPrivileges,
        IsSbaInternalError,
        LmsIsNotInstalled,
        MachineDoesNotSupportSba,
        MachineIsAlreadyConfigured,
        MachineIsAlreadyUnconfigured,
        MaxLimitReached,
        InputDataNotExistInFw,
        MeiDllNotFound,
        MeiDllBadFormat,
        MeiDllFunctionNotFound,
        MeiDllInternalError,
        MeiDllInvalidParameter,
        MeiDllMemoryAllocationError,
        MeiDllFwConnectionError,
        MeiDllFwInternalError,
        MeiDllFwReturnMalformedData,
        MeiDllFwReturnStatusNotFound,
        MeiDllFwReturnStatusNotReady,
        MeiDllFwReturnStatusBlockingComponent,
        WsManInvalidInput,
        WsManFeatureNotSupportedByTheFw,
        WsManManageabilityError,
        WsManInternalError
    }
}
