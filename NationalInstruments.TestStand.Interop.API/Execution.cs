/*
 * Declares the managed view of a COM execution object: each member carries a dispatch ID, and
 * calls are routed through COM interop to the runtime object. GetStates returns the run and
 * termination states together through two out parameters. The other members are read-only
 * properties, except ResultStatus, which can also be set.
 */
#pragma warning disable CS0108, CS1591

namespace NationalInstruments.TestStand.Interop.API
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	
	
	/// <summary>
	/// The Guid plus TypeIdentifier let this embedded interface count as the same type as matching
	/// declarations in other assemblies.
	/// </summary>
	[ComImport()]
	[Guid("7DC7E990-18DC-11D1-93BE-0020AF68E893")]
	[TypeIdentifier()]
	public interface Execution
	{
		
		[DispId(19)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void GetStates(out ExecutionRunStates runState, out ExecutionTerminationStates termState);
		
		[DispId(120)]
		string ResultStatus
		{
			// Strings cross the COM boundary as BSTR in both directions, so the getter and setter
			// each declare their own marshaling.
			[return: MarshalAs(UnmanagedType.BStr)]
			[DispId(120)]
			[MethodImpl(MethodImplOptions.InternalCall)]
			get;
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			[DispId(120)]
			[MethodImpl(MethodImplOptions.InternalCall)]
			set;
		}
		
		[DispId(121)]
		PropertyObject ErrorObject
		{
			[DispId(121)]
			[MethodImpl(MethodImplOptions.InternalCall)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
		
		[DispId(122)]
		Report Report
		{
			[DispId(122)]
			[MethodImpl(MethodImplOptions.InternalCall)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
		
		[DispId(123)]
		int Id
		{
			[DispId(123)]
			[MethodImpl(MethodImplOptions.InternalCall)]
			get;
		}
		
		[DispId(124)]
		string DisplayName
		{
			[return: MarshalAs(UnmanagedType.BStr)]
			[DispId(124)]
			[MethodImpl(MethodImplOptions.InternalCall)]
			get;
		}
		
		[DispId(126)]
		string SequenceFilePath
		{
			[return: MarshalAs(UnmanagedType.BStr)]
			[DispId(126)]
			[MethodImpl(MethodImplOptions.InternalCall)]
			get;
		}
	}
}
