/*
 * Holds one procedure run's outcome: flow name, OK flag and elapsed milliseconds, all fixed at
 * construction. It also carries a module-result list that starts empty.
 */
using System.Collections.Generic;

namespace BelmeZa.VisionMaster
{
    public class VMProcedureResult
    {
        public string FlowName { get; private set; }
        public bool IsOk { get; private set; }
        /// <summary>
        /// The setter is private, but the list itself is mutable, so callers add module results
        /// through this reference.
        /// </summary>
        public List<VMModuleResult> ModuleResults { get; private set; }
        public long ElapsedMs { get; private set; }

        public VMProcedureResult(string flowName, bool isOk, long elapsedMs)
        {
            FlowName = flowName;
            IsOk = isOk;
            ElapsedMs = elapsedMs;
            ModuleResults = new List<VMModuleResult>();
        }

        public override string ToString()
        {
            return string.Format("[{0}] Ok={1}, 耗时={2}ms, 模块数={3}", FlowName, IsOk, ElapsedMs, ModuleResults.Count);
        }
    }
}
