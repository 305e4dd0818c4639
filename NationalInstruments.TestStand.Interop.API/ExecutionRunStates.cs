/*
 * Run states filled into the first out parameter of Execution.GetStates. Numbering starts at 1, so
 * a default zero value matches no named state.
 */
#pragma warning disable CS0108, CS1591

namespace NationalInstruments.TestStand.Interop.API
{
	using System.Runtime.InteropServices;
	
	
	[TypeIdentifier("b2794ef3-c0b6-11d0-939c-0020af68e893", "NationalInstruments.TestStand.Interop.API.ExecutionRunStates")]
	public enum ExecutionRunStates
	{
		
		ExecRunState_Running = 1,
		
		ExecRunState_Paused = 2,
		
		ExecRunState_Stopped = 3,
	}
}
