/*
 * Parses the command line of a child worker process into pipe name, parent process id, nonce,
 * epoch and execution route. IsWorkerInvocation decides whether the arguments concern a worker at
 * all. TryParse then accepts only known options and flags and throws ArgumentException on anything
 * else. Each identity value must also match its canonical string form exactly.
 */
using System;
using System.Globalization;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Strict child-worker command-line contract: one option/value pair per
    /// identity field plus the accepted Unity player flags.
    /// </summary>
    public sealed class NativeWorkerLaunchOptions
    {
        /// <summary>
        /// Any argument after the first that starts with this prefix marks the process as a worker;
        /// the execution option below does not start with it.
        /// </summary>
        private const string WorkerPrefix = "--ixdeza-native-worker-";
        private const string PipeOption = "--ixdeza-native-worker-pipe";
        private const string ParentOption = "--ixdeza-native-worker-parent-pid";
        private const string NonceOption = "--ixdeza-native-worker-nonce";
        private const string EpochOption = "--ixdeza-native-worker-epoch";
        private const string ExecutionOption = "--ixdeza-native-execution";
        /// <summary>
        /// This selector maps to ProductionGreedy; the two template selectors come from the V2
        /// contract instances.
        /// </summary>
        private const string ExecutionValue = "NativeExecutionContractV1";

        private NativeWorkerLaunchOptions(string pipeName, int parentProcessId, Guid nonce, ulong epoch, NativeWorkerExecutionRoute executionRoute)
        {
            PipeName = pipeName; ParentProcessId = parentProcessId; Nonce = nonce; Epoch = epoch; ExecutionRoute = executionRoute;
        }

        public string PipeName { get; private set; }
        public int ParentProcessId { get; private set; }
        public Guid Nonce { get; private set; }
        public ulong Epoch { get; private set; }
        public NativeWorkerExecutionRoute ExecutionRoute { get; private set; }
        /// <summary>
        /// Null for the ProductionGreedy route; otherwise the contract instance that matches the
        /// parsed route.
        /// </summary>
        public Integrations.VoxelPlay4.NativeTemplateExecutionContractV2 TemplateExecutionContract
        {
            get
            {
                return ExecutionRoute == NativeWorkerExecutionRoute.TemplateV2
                    ? Integrations.VoxelPlay4.NativeTemplateExecutionContractV2.Instance
                    : ExecutionRoute == NativeWorkerExecutionRoute.TemplateV2DecodedReceipt
                        ? Integrations.VoxelPlay4.NativeTemplateExecutionContractV2.OwnerDecodedReceipt
                        : null;
            }
        }

        public static bool IsWorkerInvocation(string[] args)
        {
            if (args == null) return false;
            // Index 0 is skipped, so an executable path that happens to start with the prefix is
            // not counted.
            for (int i = 1; i < args.Length; i++)
            {
                string value = args[i];
                if (value != null && value.StartsWith(WorkerPrefix, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false without throwing when the arguments are not a worker invocation. Once they
        /// are, every problem throws through Malformed rather than returning false.
        /// </summary>
        public static bool TryParse(string[] args, out NativeWorkerLaunchOptions options)
        {
            options = null;
            if (!IsWorkerInvocation(args)) return false;
            if (args.Length < 2) throw Malformed("Worker launch arguments are incomplete.");

            string pipe = null, parent = null, nonce = null, epoch = null;
            bool execution = false;
            NativeWorkerExecutionRoute route = default(NativeWorkerExecutionRoute);
            bool sawBatchMode = false, sawNoGraphics = false, sawNoLog = false, sawLogFile = false;

            for (int i = 1; i < args.Length; i++)
            {
                string arg = args[i];
                if (arg == null) throw Malformed("Worker launch arguments cannot contain null values.");

                string option;
                // Options take the form name=value in one argument; an option given without "="
                // falls through to the unsupported-argument error.
                if (TryReadOption(arg, PipeOption, out option))
                {
                    if (pipe != null || string.IsNullOrEmpty(option)) throw Malformed("Worker pipe option is duplicated or empty.");
                    pipe = option;
                }
                else if (TryReadOption(arg, ParentOption, out option))
                {
                    if (parent != null || string.IsNullOrEmpty(option)) throw Malformed("Worker parent PID option is duplicated or empty.");
                    parent = option;
                }
                else if (TryReadOption(arg, NonceOption, out option))
                {
                    if (nonce != null || string.IsNullOrEmpty(option)) throw Malformed("Worker nonce option is duplicated or empty.");
                    nonce = option;
                }
                else if (TryReadOption(arg, EpochOption, out option))
                {
                    if (epoch != null || string.IsNullOrEmpty(option)) throw Malformed("Worker epoch option is duplicated or empty.");
                    epoch = option;
                }
                else if (TryReadOption(arg, ExecutionOption, out option))
                {
                    // Decoded requests use the distinct DecodedReceipt selector; any
                    // other selector is rejected as unsupported.
                    if (execution || (!string.Equals(option, ExecutionValue, StringComparison.Ordinal)
                        && !string.Equals(option, Integrations.VoxelPlay4.NativeTemplateExecutionContractV2.Instance.LaunchSelector, StringComparison.Ordinal)
                        && !string.Equals(option, Integrations.VoxelPlay4.NativeTemplateExecutionContractV2.OwnerDecodedReceipt.LaunchSelector, StringComparison.Ordinal)))
                        throw Malformed("Native execution selector is duplicated or unsupported.");
                    execution = true;
                    // The same comparisons as the check above choose the route, so a selector that
                    // passed but is neither of the first two values is DecodedReceipt.
                    route = string.Equals(option, ExecutionValue, StringComparison.Ordinal) ? NativeWorkerExecutionRoute.ProductionGreedy
                        : string.Equals(option, Integrations.VoxelPlay4.NativeTemplateExecutionContractV2.Instance.LaunchSelector, StringComparison.Ordinal) ? NativeWorkerExecutionRoute.TemplateV2
                        : NativeWorkerExecutionRoute.TemplateV2DecodedReceipt;
                }
                else if (arg == "-batchmode")
                {
                    if (sawBatchMode) throw Malformed("Duplicate Unity batch mode flag.");
                    sawBatchMode = true;
                }
                else if (arg == "-nographics")
                {
                    if (sawNoGraphics) throw Malformed("Duplicate Unity no-graphics flag.");
                    sawNoGraphics = true;
                }
                else if (arg == "-nolog")
                {
                    if (sawNoLog) throw Malformed("Duplicate Unity no-log flag.");
                    sawNoLog = true;
                }
                else if (arg == "-logFile")
                {
                    // -logFile consumes the following argument as its path, which therefore is not
                    // parsed as an option.
                    if (sawLogFile || i + 1 >= args.Length || string.IsNullOrEmpty(args[i + 1]))
                        throw Malformed("Unity log file flag is duplicated or has no path.");
                    sawLogFile = true; i++;
                }
                else throw Malformed("Worker invocation contains an unsupported argument.");
            }

            // All four identity options and the execution selector are mandatory; the Unity flags
            // are optional.
            if (pipe == null || parent == null || nonce == null || epoch == null || !execution)
                throw Malformed("Worker launch identity is incomplete.");
            const string prefix = "ixdeza-native-";
            // The pipe name must be "ixdeza-native-" followed by exactly 32 characters, 46 in
            // total.
            if (!pipe.StartsWith(prefix, StringComparison.Ordinal) || pipe.Length != prefix.Length + 32) throw Malformed("Worker pipe name is not canonical.");
            string pipePayload = pipe.Substring(prefix.Length); Guid pipeGuid;
            // The round trip through ToString("N") accepts only lowercase hex, so an uppercase
            // payload is rejected.
            if (!Guid.TryParseExact(pipePayload, "N", out pipeGuid) || !string.Equals(pipeGuid.ToString("N"), pipePayload, StringComparison.Ordinal))
                throw Malformed("Worker pipe name is not canonical.");
            int parentPid;
            // NumberStyles.None forbids signs and whitespace, and the round-trip comparison
            // rejects leading zeros: "0123" parses to 123 but does not match.
            if (!int.TryParse(parent, NumberStyles.None, CultureInfo.InvariantCulture, out parentPid) || parentPid <= 0 || !string.Equals(parentPid.ToString(CultureInfo.InvariantCulture), parent, StringComparison.Ordinal))
                throw Malformed("Worker parent PID is not a positive canonical decimal value.");
            Guid nonceValue;
            // Same lowercase canonical rule as the pipe payload, and the all-zero GUID is refused.
            if (nonce.Length != 32 || !Guid.TryParseExact(nonce, "N", out nonceValue) || nonceValue == Guid.Empty || !string.Equals(nonceValue.ToString("N"), nonce, StringComparison.Ordinal))
                throw Malformed("Worker nonce is not a nonzero canonical GUID.");
            ulong epochValue;
            // A 64-bit unsigned value with the same canonical-decimal rule, where zero is
            // rejected.
            if (!ulong.TryParse(epoch, NumberStyles.None, CultureInfo.InvariantCulture, out epochValue) || epochValue == 0 || !string.Equals(epochValue.ToString(CultureInfo.InvariantCulture), epoch, StringComparison.Ordinal))
                throw Malformed("Worker epoch is not a positive canonical decimal value.");

            options = new NativeWorkerLaunchOptions(pipe, parentPid, nonceValue, epochValue, route);
            return true;
        }

        /// <summary>
        /// Ordinal prefix match on option + "="; the value may be empty, which the callers reject.
        /// </summary>
        private static bool TryReadOption(string argument, string option, out string value)
        {
            string prefix = option + "=";
            if (argument.StartsWith(prefix, StringComparison.Ordinal)) { value = argument.Substring(prefix.Length); return true; }
            value = null; return false;
        }

        /// <summary>
        /// Every parse failure is an ArgumentException naming "args".
        /// </summary>
        private static ArgumentException Malformed(string message)
        {
            return new ArgumentException(message, "args");
        }
    }
}
