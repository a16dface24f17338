/*
 * Log severity levels, from ERROR at 1 to DEBUG at 5, and log categories valued 1 to 7.
 */
namespace ODB
{
    public enum LMLevel
    {
        ERROR = 1,
        WARN = 2,
        EVENT = 3,
        INFO = 4,
        DEBUG = 5
    }

    public enum LMType
    {
        LOG_SYSTEM = 1,
        CONFIG = 2,
        GENERAL = 3,
        OPCUA = 4,
        BDD = 5,
        VIDEO = 6,
        TCPIP = 7
    }
}
