/*
 * Licensable functions, each a distinct power of two from 1 to 32.
 */
namespace QuareZa
{
  public enum Functionality
  {
    BridgesAllowed = 1,
    QueuesAllowed = 2,
    CallRecordingAllowed = 4,
    FaxAllowed = 8,
    MultipleTrunksAllowed = 16,
    ReportsAllowed = 32,
    // Names callers use.
    QueueManagement = QueuesAllowed,
    REFRESH_REGISTRATION = 64,
  }
}
