// Stand-in for the vision runtime's exception, which carries the runtime's error code.
using System;

namespace VM.PlatformSDKCS
{
    public class VmException : Exception
    {
        /// <summary>
        /// The runtime's error code; never zero.
        /// </summary>
        public int errorCode;

        public VmException(int errorCode, string message) : base(message)
        {
            this.errorCode = errorCode;
        }
    }

    /// <summary>
    /// Error codes of the stand-in.
    /// </summary>
    internal static class VmError
    {
        public const int NotLoaded = unchecked((int)0xE0000001);
        public const int WrongPassword = unchecked((int)0xE0000002);
        public const int BadSolutionFile = unchecked((int)0xE0000003);
        public const int ModuleNotReady = unchecked((int)0xE0000004);
        public const int NoOutput = unchecked((int)0xE0000005);
    }
}
