/*
 * Declares a callback type whose handlers take one SBRequest and return nothing.
 */
using SBCommonLib;

namespace ScheduleBackupControl
{
    public delegate void DeleSBCallBack(SBRequest SBReq);

}
