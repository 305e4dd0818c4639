// Stand-in for TestStand's API (NI's product): the two types that 003's declarations of Execution name and nothing else has.
namespace NationalInstruments.TestStand.Interop.API
{
    public interface Report
    {
    }

    public enum ExecutionTerminationStates
    {
        ExecTermState_Normal = 1,
        ExecTermState_Terminating = 2,
        ExecTermState_Aborting = 3,
    }
}
