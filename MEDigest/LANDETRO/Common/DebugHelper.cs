/*
 * Writes an exception's message to the trace output under the given category, tagged with the
 * method that threw or, failing that, the method that called LogError.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace LANDETRO.Common
{
    public static class DebugHelper
    {
        public static void LogError(Exception ex, string moduleName)
        {
            StackFrame callStack = null;
            MethodBase methodBase = null;
            try
            {
                StackTrace stackTrace = new StackTrace();
                // Frame 0 is LogError itself, so frame 1 is its caller.
                callStack = stackTrace.GetFrame(1);
                methodBase = callStack.GetMethod();
            }
            catch
            {
                callStack = null;
                methodBase = null;
            }

            string moduleAndFunctionName = "n/a";

            if (callStack != null)
            {
                // The parameterless StackTrace holds no file information, so the line number in
                // either tag comes out as 0, and "n/a" stays when the stack walk failed.
                if (ex.TargetSite != null)
                {
                    moduleAndFunctionName = string.Format("{0}.{1}::{2}",
                        ex.TargetSite.ReflectedType.FullName,
                        ex.TargetSite.Name,
                        callStack.GetFileLineNumber());
                }
                else if (methodBase != null)
                {
                    moduleAndFunctionName = string.Format("{0}.{1}::{2}",
                            methodBase.ReflectedType.FullName, methodBase.Name,
                            callStack.GetFileLineNumber());
                }
            }
            Trace.WriteLine(string.Format("Error: {0} [source: {1}]", ex.Message, moduleAndFunctionName), moduleName);
        }
    }
}
