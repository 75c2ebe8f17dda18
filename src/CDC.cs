/*
 * Runs the static LaunchUpdate method from newAssembly and records its integer result in
 * returnCode and the current AppDomain's "retVal" data.
 */
using System;

[System.Serializable]
public class CDC
{
	internal System.Reflection.Assembly newAssembly;
	internal int returnCode=192;
	internal void ExecuteUpdate()
	{

		// newAssembly must be set before this call, and LaunchUpdate must be static and take no
		// parameters.
		object result = newAssembly.GetType("Styx.Styx").GetMethod("LaunchUpdate").Invoke(null,null);
		// The cast throws unless LaunchUpdate returns a boxed int.
		returnCode = (int) result;
		AppDomain.CurrentDomain.SetData("retVal",result);

	}
}
