// Compat: NamedPipeServerStreamAcl of newer .NET, which .NET Framework 4.8 lacks (there the
// server stream's own constructor takes the access control).
using System.Security.AccessControl;

namespace System.IO.Pipes
{
    /// <summary>Creates named pipe server streams with an access control list.</summary>
    internal static class NamedPipeServerStreamAcl
    {
        /// <summary>The server end of <paramref name="pipeName"/>, guarded by <paramref name="pipeSecurity"/>
        /// (null: the default access control).</summary>
        public static NamedPipeServerStream Create(
            string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
            PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize,
            PipeSecurity? pipeSecurity, HandleInheritability inheritability = HandleInheritability.None,
            PipeAccessRights additionalAccessRights = 0) =>
            new NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options,
                                      inBufferSize, outBufferSize, pipeSecurity, inheritability, additionalAccessRights);
    }
}
