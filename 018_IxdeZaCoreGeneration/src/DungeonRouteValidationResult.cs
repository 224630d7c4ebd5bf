/*
 * Carries the outcome of a dungeon route check: a validity flag, path lengths to the boss and
 * extraction nodes, the indices of unreachable nodes and an optional error message. Values are
 * stored as given, except that a null unreachable list becomes an empty one, so that property is
 * never null.
 */
using System;
using System.Collections.Generic;

namespace IxdeZa.Core.Generation
{
    public sealed class DungeonRouteValidationResult
    {
        public bool IsValid { get; }

        public int PathLengthToBoss { get; }

        public int PathLengthToExtraction { get; }

        public IReadOnlyList<int> UnreachableNodeIndices { get; }

        public string? ErrorMessage { get; }

        public DungeonRouteValidationResult(
            bool isValid,
            int pathLengthToBoss,
            int pathLengthToExtraction,
            IReadOnlyList<int>? unreachableNodeIndices,
            string? errorMessage = null)
        {
            IsValid = isValid;
            PathLengthToBoss = pathLengthToBoss;
            PathLengthToExtraction = pathLengthToExtraction;
            UnreachableNodeIndices = unreachableNodeIndices ?? Array.Empty<int>();
            ErrorMessage = errorMessage;
        }
    }
}
