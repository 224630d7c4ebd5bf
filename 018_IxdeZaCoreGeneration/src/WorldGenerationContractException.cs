/*
 * Carries a WorldGenerationContractError code with the message, so callers of ResolveTemplate can
 * branch on the kind of failure instead of parsing text.
 */
using System;

namespace IxdeZa.Core.Generation
{
    public enum WorldGenerationContractError
    {
        MissingTemplate = 1,
        TemplateKindMismatch = 2,
        TemplateSourceMismatch = 3
    }

    public sealed class WorldGenerationContractException : InvalidOperationException
    {
        public WorldGenerationContractException(
            WorldGenerationContractError error,
            string message) : base(message)
        {
            Error = error;
        }

        public WorldGenerationContractError Error { get; }
    }
}
