// Stand-in for TestStand's API (NI's product): the two types that the project's declaration of Execution
// (NationalInstruments.TestStand.Interop.API/Execution.cs) names and nothing else has.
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
