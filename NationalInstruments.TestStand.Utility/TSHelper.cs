using System;
using System.Collections.Generic;

namespace NationalInstruments.TestStand.Utility
{
    public static class TSHelper
    {
        // Returns the environment file path that the command line names with the /env switch (or with
        // environmentSwitch when it is not null), or null. Unless keepArguments is true, the switch and its value are
        // taken out of args so that the entry point gets the rest.
        public static string ParseEnvironmentPathFromArgs(ref string[] args, bool keepArguments, string environmentSwitch)
        {
            if (args == null)
                return null;
            List<string> remaining = new List<string>(args);
            // Matching ignores case and uses only the first occurrence. A null environmentSwitch
            // falls back to "/env".
            int index = remaining.FindIndex(arg => String.Equals(arg, environmentSwitch ?? "/env", StringComparison.OrdinalIgnoreCase));
            // A switch with no value after it yields null and leaves args untouched, even when
            // keepArguments is false.
            if (index < 0 || index + 1 >= remaining.Count)
                return null;
            string environmentPath = remaining[index + 1];
            if (!keepArguments)
            {
                remaining.RemoveRange(index, 2);
                args = remaining.ToArray();
            }
            return environmentPath;
        }

        // Collects garbage and waits for pending finalizers, twice, so that COM wrappers are released before the engine is.
        public static void DoSynchronousGCForCOMObjectDestruction()
        {
            // Finalizers run by the first pass can drop the last references to other objects, and
            // the second pass collects those.
            for (int i = 0; i < 2; i++)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }
    }
}
