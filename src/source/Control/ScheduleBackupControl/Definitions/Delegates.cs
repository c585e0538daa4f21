using SBCommonLib;

namespace ScheduleBackupControl
{
    public delegate void D_LogUnitCallBack(SBRequest m_lstLogUnit);

}
