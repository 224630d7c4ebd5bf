/*
 * Turns a player's grid of placed pieces into a checked, ordered operation list, or into a set of
 * diagnostics. Compile resolves each cell's piece definition, then links each input port to the
 * neighbour whose rotated output port faces back at it, which builds a dependency graph. That
 * graph is topologically sorted to detect cycles and excess depth, and it is walked forward from
 * Source and Target pieces to find effects that can never run. Budget totals are also checked. Any
 * diagnostic ends the compile with no result. Otherwise the operations are emitted in topological
 * order with their inputs remapped, and targeting, cooldown and mana cost are derived before the
 * source and compiled forms are each hashed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation
{
    /// <summary>
    /// Validator and compiler for ability formulas.
    /// </summary>
    public static class AbilityFormulaCompiler
    {
        /// <summary>
        /// This version is written first into the source hash, so changing it changes every source
        /// hash.
        /// </summary>
        public const ushort CurrentCompilerVersion = 1;
        public const int MaxAllowedOperations = 24;
        /// <summary>
        /// More than this many Action and Effect pieces adds a ComplexityExceeded diagnostic in the
        /// budget step.
        /// </summary>
        public const int MaxActionOrEffectOperations = 6;
        /// <summary>
        /// This is the longest allowed chain of dependency edges; depths start at 0 for pieces with
        /// no inputs.
        /// </summary>
        public const int MaxDependencyDepth = 16;

        /// <summary>
        /// Compiles and validates the spatial pattern of sigils into a bounded operation graph.
        /// Performs prerequisite validation, budget checks, static depth evaluation
        /// and deterministic hashing.
        /// </summary>
        public static FormulaCompileResult Compile(AbilityFormulaBlueprint source, FormulaCompileContext context)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (context == null) throw new ArgumentNullException(nameof(context));

            // Problems are collected across every step instead of stopping at the first, so the
            // caller sees them all. Diagnostics that are not tied to one cell use coordinate (0,
            // 0) and port 0.
            List<FormulaDiagnostic> diagnostics = new List<FormulaDiagnostic>();
            int cellCount = source.Cells.Count;

            // This counts raw cells, including cells whose piece is unknown.
            if (cellCount > context.Budget.MaximumComplexity)
            {
                diagnostics.Add(new FormulaDiagnostic(FormulaDiagnosticCode.ComplexityExceeded, new FormulaCoordinate(0, 0), 0));
            }

            // 1. Dynamic bounding box footprint validation over sparse grid coordinates
            if (source.Cells.Count > 0)
            {
                // The footprint is the span of occupied cells, not the whole board. Cells at X = 2
                // and X = 5 give a width of 5 - 2 + 1 = 4.
                ComputeCellBounds(source.Cells, out byte minX, out byte maxX, out byte minY, out byte maxY);
                int width = maxX - minX + 1;
                int height = maxY - minY + 1;
                if (width > context.Budget.MaximumWidth || height > context.Budget.MaximumHeight)
                {
                    diagnostics.Add(new FormulaDiagnostic(FormulaDiagnosticCode.FootprintExceeded, new FormulaCoordinate(0, 0), 0));
                }
            }

            // Allocate coordinate index mapping buffer
            Span<int> layout = stackalloc int[81];
            // There is one slot per board position, at index y*9+x, with -1 meaning empty. The
            // largest index is 8*9+8 = 80, which fits because FormulaCoordinate caps both axes at
            // 8.
            for (int i = 0; i < 81; i++)
            {
                layout[i] = -1;
            }

            Dictionary<FormulaCoordinate, AbilityFormulaPieceDefinition> definitions = new Dictionary<FormulaCoordinate, AbilityFormulaPieceDefinition>();

            // 2. Resolve piece definitions and validate compile-time literal values
            for (int i = 0; i < source.Cells.Count; i++)
            {
                AbilityFormulaCell cell = source.Cells[i];
                // If two cells share a coordinate, the later cell index replaces the earlier one
                // here, in definitions and in coordToCellIndex.
                layout[cell.Coordinate.Y * 9 + cell.Coordinate.X] = i;

                // An unknown piece gets no entry in definitions, and every later step skips cells
                // without a definition.
                if (!context.PackSet.TryGetFormulaPiece(cell.Piece, out AbilityFormulaPieceDefinition? definition))
                {
                    diagnostics.Add(new FormulaDiagnostic(FormulaDiagnosticCode.UnknownPiece, cell.Coordinate, 0));
                    continue;
                }

                definitions[cell.Coordinate] = definition;

                // Validate piece unlock prerequisites if progression is supplied
                if (definition.Prerequisites != null && definition.Prerequisites.Count > 0 && context.Progression != null)
                {
                    foreach (ContentKey prereq in definition.Prerequisites)
                    {
                        ContentHandle prereqHandle = default;
                        if (context.PackSet.Content.TryResolve(prereq, out prereqHandle) &&
                            !IsPrerequisiteSatisfied(context.Progression, prereqHandle))
                        {
                            diagnostics.Add(new FormulaDiagnostic(FormulaDiagnosticCode.LockedPiece, cell.Coordinate, 0));
                            break;
                        }
                    }
                }

                // Both ends of the parameter range are inclusive.
                if (cell.LiteralValue < definition.ParameterMinimum || cell.LiteralValue > definition.ParameterMaximum)
                {
                    diagnostics.Add(new FormulaDiagnostic(FormulaDiagnosticCode.InvalidLiteral, cell.Coordinate, 0));
                }

                // The domain policy is optional; a rejected pair of opcode and piece reports
                // UnsafeTarget.
                if (context.DomainPolicy != null && !context.DomainPolicy.IsAllowed(definition.Opcode, cell.Piece))
                {
                    diagnostics.Add(new FormulaDiagnostic(FormulaDiagnosticCode.UnsafeTarget, cell.Coordinate, 0));
                }
            }

            // 3. Resolve structural port connections in canonical order
            List<AbilityFormulaCell> cellsList = new List<AbilityFormulaCell>(source.Cells);
            Dictionary<FormulaCoordinate, int> coordToCellIndex = new Dictionary<FormulaCoordinate, int>();
            for (int i = 0; i < cellsList.Count; i++)
            {
                coordToCellIndex[cellsList[i].Coordinate] = i;
            }

            // dependencies[i] lists the indices of the cells that feed cell i's inputs. These
            // lists become the graph edges for sorting, depth, reachability and the compiled input
            // indices.
            List<int>[] dependencies = new List<int>[cellsList.Count];
            for (int i = 0; i < cellsList.Count; i++)
            {
                dependencies[i] = new List<int>();
            }

            for (int cellIndex = 0; cellIndex < cellsList.Count; cellIndex++)
            {
                AbilityFormulaCell cell = cellsList[cellIndex];
                if (!definitions.TryGetValue(cell.Coordinate, out AbilityFormulaPieceDefinition? def))
                {
                    continue;
                }

                for (byte portIndex = 0; portIndex < def.Ports.Count; portIndex++)
                {
                    FormulaPortDefinition port = def.Ports[portIndex];
                    // A port's direction is relative to the piece, so it is rotated by the cell's
                    // quarter turns before the neighbour is found one step away in that board
                    // direction.
                    FormulaDirection absoluteDir = RotateDirection(port.Direction, cell.QuarterTurns);
                    GetDirectionDelta(absoluteDir, out int dx, out int dy);

                    int neighborX = cell.Coordinate.X + dx;
                    int neighborY = cell.Coordinate.Y + dy;

                    // Bounds are checked before indexing because a cell on the edge can face off
                    // the board; X = 0 facing a delta of -1 gives -1.
                    bool hasNeighbor = neighborX >= 0 && neighborX <= 8 && neighborY >= 0 && neighborY <= 8 && layout[neighborY * 9 + neighborX] != -1;

                    // An input connects only if the neighbour has an output port whose rotated
                    // direction is the exact opposite of this one, meaning it faces back at this
                    // cell. The first such output is used.
                    if (port.IsInput)
                    {
                        if (!hasNeighbor)
                        {
                            // An optional input may face empty space or an unusable neighbour
                            // without any diagnostic.
                            if (port.IsRequired)
                            {
                                diagnostics.Add(new FormulaDiagnostic(FormulaDiagnosticCode.MissingInput, cell.Coordinate, portIndex));
                            }
                        }
                        else
                        {
                            int neighborCellIndex = layout[neighborY * 9 + neighborX];
                            AbilityFormulaCell neighborCell = cellsList[neighborCellIndex];
                            if (definitions.TryGetValue(neighborCell.Coordinate, out AbilityFormulaPieceDefinition? neighborDef))
                            {
                                FormulaDirection oppositeDir = OppositeDirection(absoluteDir);
                                FormulaPortDefinition? matchingOutput = null;
                                foreach (FormulaPortDefinition neighborPort in neighborDef.Ports)
                                {
                                    if (!neighborPort.IsInput && RotateDirection(neighborPort.Direction, neighborCell.QuarterTurns) == oppositeDir)
                                    {
                                        matchingOutput = neighborPort;
                                        break;
                                    }
                                }

                                // The neighbour is present but nothing of it faces this input. If
                                // the neighbour is a connector, it is reported as broken at its
                                // own coordinate.
                                if (matchingOutput == null)
                                {
                                    if (port.IsRequired)
                                    {
                                        diagnostics.Add(new FormulaDiagnostic(FormulaDiagnosticCode.MissingInput, cell.Coordinate, portIndex));
                                    }

                                    if (neighborDef.Category == FormulaPieceCategory.Connector)
                                    {
                                        // Neighbor connector has no output facing this input: broken connector
                                        diagnostics.Add(new FormulaDiagnostic(FormulaDiagnosticCode.BrokenConnector, neighborCell.Coordinate, 0));
                                    }
                                }
                                else
                                {
                                    // A type mismatch is reported and no edge is added, so a
                                    // mismatched link never reaches the compiled inputs.
                                    if (matchingOutput.ValueType != port.ValueType)
                                    {
                                        diagnostics.Add(new FormulaDiagnostic(FormulaDiagnosticCode.PortTypeMismatch, cell.Coordinate, portIndex));
                                    }
                                    else
                                    {
                                        int inputCellIndex = coordToCellIndex[neighborCell.Coordinate];
                                        // This keeps each input cell only once per dependent cell,
                                        // even if more than one input port reaches it.
                                        if (!dependencies[cellIndex].Contains(inputCellIndex))
                                        {
                                            dependencies[cellIndex].Add(inputCellIndex);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else // Output port
                    {
                        // Output ports add no edges, because every edge is recorded from the input
                        // side. A connector output facing empty space or the board edge is flagged
                        // with the port's index.
                        if (def.Category == FormulaPieceCategory.Connector && !hasNeighbor)
                        {
                            // Output facing empty space from a connector node: dangling / broken connector
                            diagnostics.Add(new FormulaDiagnostic(FormulaDiagnosticCode.BrokenConnector, cell.Coordinate, portIndex));
                        }
                    }
                }
            }

            // 4. Kahn's Topological Sort with O(V + E) runtime complexity
            int n = cellsList.Count;
            // Edges run from an input cell to the cell that depends on it, and inDegree counts a
            // cell's distinct inputs. Cells with no inputs are queued in cell-index order, so the
            // same cell list always gives the same order.
            int[] inDegree = new int[n];
            List<int>[] adjacencyList = new List<int>[n];
            for (int i = 0; i < n; i++)
            {
                adjacencyList[i] = new List<int>();
            }

            for (int i = 0; i < n; i++)
            {
                foreach (int inputIndex in dependencies[i])
                {
                    adjacencyList[inputIndex].Add(i);
                    inDegree[i]++;
                }
            }

            Queue<int> queue = new Queue<int>();
            for (int i = 0; i < n; i++)
            {
                if (inDegree[i] == 0)
                {
                    queue.Enqueue(i);
                }
            }

            List<int> topologicalOrder = new List<int>(n);
            while (queue.Count > 0)
            {
                int current = queue.Dequeue();
                topologicalOrder.Add(current);

                foreach (int neighbor in adjacencyList[current])
                {
                    inDegree[neighbor]--;
                    if (inDegree[neighbor] == 0)
                    {
                        queue.Enqueue(neighbor);
                    }
                }
            }

            // Cells left with a positive in-degree lie on a cycle or downstream of one. Actions
            // and Effects in that set are reported as NoTarget, and all other left-over cells as
            // Cyclic.
            if (topologicalOrder.Count < n)
            {
                for (int i = 0; i < n; i++)
                {
                    if (inDegree[i] > 0)
                    {
                        if (definitions.TryGetValue(cellsList[i].Coordinate, out AbilityFormulaPieceDefinition? def2) &&
                            (def2.Category == FormulaPieceCategory.Action || def2.Category == FormulaPieceCategory.Effect)
                           )
                        {
                            diagnostics.Add(new FormulaDiagnostic(FormulaDiagnosticCode.NoTarget, cellsList[i].Coordinate, 0));
                        }
                        else
                        {
                            diagnostics.Add(new FormulaDiagnostic(FormulaDiagnosticCode.Cyclic, cellsList[i].Coordinate, 0));
                        }
                    }
                }
            }
            else
            {
                // Validate static dependency depth
                int[] layerDepths = new int[n];
                // This finds the longest path by relaxing edges in topological order. For a chain
                // A→B→C, the depths are 0, 1 and 2. A diagnostic is added each time a relaxation
                // goes above the limit, so one cell can be reported more than once.
                foreach (int currentIndex in topologicalOrder)
                {
                    foreach (int neighborIndex in adjacencyList[currentIndex])
                    {
                        layerDepths[neighborIndex] = Math.Max(layerDepths[neighborIndex], layerDepths[currentIndex] + 1);
                        if (layerDepths[neighborIndex] > MaxDependencyDepth)
                        {
                            diagnostics.Add(new FormulaDiagnostic(FormulaDiagnosticCode.NestingDepthExceeded, cellsList[neighborIndex].Coordinate, 0));
                        }
                    }
                }
            }

            // 4.5 Unreachable actions and effects (forward reach from any entry piece)
            bool[] isExecuted = new bool[n];
            Queue<int> execQueue = new Queue<int>();
            // Reachability starts from every Source and Target piece and follows the edges
            // downstream. Any Action or Effect that is not reached is reported as
            // UnreachableEffect, while unknown pieces neither start the walk nor get reported.
            for (int i = 0; i < n; i++)
            {
                if (definitions.TryGetValue(cellsList[i].Coordinate, out AbilityFormulaPieceDefinition? def3))
                {
                    if (def3.Category == FormulaPieceCategory.Source || def3.Category == FormulaPieceCategory.Target)
                    {
                        isExecuted[i] = true;
                        execQueue.Enqueue(i);
                    }
                }
            }

            while (execQueue.Count > 0)
            {
                int current = execQueue.Dequeue();
                foreach (int neighborIndex in adjacencyList[current])
                {
                    if (!isExecuted[neighborIndex])
                    {
                        isExecuted[neighborIndex] = true;
                        execQueue.Enqueue(neighborIndex);
                    }
                }
            }

            for (int i = 0; i < n; i++)
            {
                if (definitions.TryGetValue(cellsList[i].Coordinate, out AbilityFormulaPieceDefinition? defIsland))
                {
                    if (defIsland.Category == FormulaPieceCategory.Action || defIsland.Category == FormulaPieceCategory.Effect)
                    {
                        if (!isExecuted[i])
                        {
                            diagnostics.Add(new FormulaDiagnostic(FormulaDiagnosticCode.UnreachableEffect, cellsList[i].Coordinate, 0));
                        }
                    }
                }
            }

            // 5. Hard Budget Enforcement (Potency, Reach, Cost and Cooldown)
            int totalActions = 0;
            // A long total keeps the sum of literals from overflowing before it is compared
            // against 65535.
            long totalPotency = 0;
            uint maxReach = 0;
            int baseCost = 0;
            uint scaledCooldown = 0;

            foreach (AbilityFormulaCell cell in cellsList)
            {
                if (definitions.TryGetValue(cell.Coordinate, out AbilityFormulaPieceDefinition? def4))
                {
                    if (def4.Category == FormulaPieceCategory.Action || def4.Category == FormulaPieceCategory.Effect)
                    {
                        totalActions++;
                        // Negative literals add nothing. A total above 65535 is reported as
                        // PotencyExceeded.
                        totalPotency += Math.Max(0, cell.LiteralValue);
                    }

                    // Each ApplyCost or ApplyCooldown piece adds 10 to both the cost and the
                    // cooldown, and each TargetRange piece adds 15 to cost and 20 to cooldown. One
                    // ApplyCost and one TargetRange give a cost of 25 and a cooldown of 30.
                    if (def4.Opcode == FormulaOpcode.ApplyCost || def4.Opcode == FormulaOpcode.ApplyCooldown)
                    {
                        baseCost += 10;
                        scaledCooldown += 10;
                    }
                    else if (def4.Opcode == FormulaOpcode.TargetRange)
                    {
                        // Reach is the TargetRange literal times 1000, in millimetres, and the
                        // largest is kept; negative products clamp to 0. A literal of 12 gives
                        // 12000.
                        maxReach = Math.Max(maxReach, (uint)Math.Max(0, cell.LiteralValue * 1000));
                        baseCost += 15; // Range prefix cost overhead
                        scaledCooldown += 20; // Range prefix cooldown modifier
                    }
                }
            }

            if (totalActions > MaxActionOrEffectOperations)
            {
                diagnostics.Add(new FormulaDiagnostic(FormulaDiagnosticCode.ComplexityExceeded, new FormulaCoordinate(0, 0), 0));
            }
            // The first test catches totals that do not fit a ushort, so the cast in the second
            // test is only compared when the value fits.
            if (totalPotency > ushort.MaxValue || (ushort)totalPotency > context.Budget.MaximumPotency)
            {
                diagnostics.Add(new FormulaDiagnostic(FormulaDiagnosticCode.PotencyExceeded, new FormulaCoordinate(0, 0), 0));
            }
            if (maxReach > context.Budget.MaximumReachMillimeters)
            {
                diagnostics.Add(new FormulaDiagnostic(FormulaDiagnosticCode.ReachExceeded, new FormulaCoordinate(0, 0), 0));
            }

            // Any diagnostic from any step, whatever its code, ends the compile with a null
            // formula.
            if (diagnostics.Count > 0)
            {
                return new FormulaCompileResult(null, diagnostics);
            }

            // 6. Canonical compile and hash finalization
            Dictionary<int, ushort> sortIndexToCompiledIndex = new Dictionary<int, ushort>();
            List<CompiledFormulaOperation> compiledOperations = new List<CompiledFormulaOperation>();

            for (ushort compiledIndex = 0; compiledIndex < topologicalOrder.Count; compiledIndex++)
            {
                int origIndex = topologicalOrder[compiledIndex];
                sortIndexToCompiledIndex[origIndex] = compiledIndex;
            }

            for (int compiledIndex = 0; compiledIndex < topologicalOrder.Count; compiledIndex++)
            {
                int origIndex = topologicalOrder[compiledIndex];
                AbilityFormulaCell cell = cellsList[origIndex];
                AbilityFormulaPieceDefinition def = definitions[cell.Coordinate];

                List<int> inputCellIndices = dependencies[origIndex];
                ushort[] remappedInputs = new ushort[inputCellIndices.Count];
                for (int inputIndex = 0; inputIndex < inputCellIndices.Count; inputIndex++)
                {
                    int origInputIdx = inputCellIndices[inputIndex];
                    remappedInputs[inputIndex] = sortIndexToCompiledIndex[origInputIdx];
                }
                // Sorting makes each operation's input list independent of port order, which keeps
                // the compiled hash stable.
                Array.Sort(remappedInputs);

                // The output type comes from the first output port in definition order; a piece
                // with no output port gets Action.
                FormulaValueType outType = FormulaValueType.Action;
                for (byte portIdx = 0; portIdx < def.Ports.Count; portIdx++)
                {
                    if (!def.Ports[portIdx].IsInput)
                    {
                        outType = def.Ports[portIdx].ValueType;
                        break;
                    }
                }

                // The payload is the cell's own piece handle, unless the definition names an
                // effect payload key. In that case the payload becomes whatever TryResolve writes
                // for that key.
                ContentHandle payloadHandle = cell.Piece;
                if (def.EffectPayloadKey.HasValue)
                {
                    context.PackSet.Content.TryResolve(def.EffectPayloadKey.Value, out payloadHandle);
                }

                compiledOperations.Add(new CompiledFormulaOperation(def.Opcode, outType, remappedInputs, cell.LiteralValue, payloadHandle));
            }

            // 7. Derive targeting mode from compiled operations
            AbilityTargetingDefinition derivedTargeting = DeriveTargeting(compiledOperations);

            // 8a. Build explicit cast definition
            AbilityCastDefinition castDef = new AbilityCastDefinition(0, true);

            // 8b. Build cooldown definition with resource-scaled duration
            AbilityCooldownDefinition cooldownDef = new AbilityCooldownDefinition(
                Math.Max(5u, scaledCooldown),
                AbilityStatePersistence.Serialized
            );

            // 8c. Resolve the mana ContentHandle from loaded packs
            List<ResolvedAbilityCostDefinition> resolvedCosts = new List<ResolvedAbilityCostDefinition>();
            // The mana stat is the first stat, searched across the packs in order, whose key ends
            // with ":mana" (ignoring case) and that resolves to a handle. If none is found, no
            // cost entry is added even though baseCost is above zero.
            if (baseCost > 0)
            {
                ContentHandle? manaHandle = null;
                foreach (WorldPackDefinition pack in context.PackSet.Definitions)
                {
                    foreach (WorldStatDefinition statDef in pack.Stats)
                    {
                        if (statDef.Key.Value.EndsWith(":mana", StringComparison.OrdinalIgnoreCase))
                        {
                            if (context.PackSet.Content.TryResolve(statDef.Key, out ContentHandle handle))
                            {
                                manaHandle = handle;
                                break;
                            }
                        }
                    }
                    if (manaHandle != null)
                    {
                        break;
                    }
                }
                if (manaHandle != null)
                {
                    resolvedCosts.Add(new ResolvedAbilityCostDefinition(manaHandle.Value, baseCost));
                }
            }

            // 8d. Compute footprint dimensions
            byte footprintWidth = 0;
            byte footprintHeight = 0;
            // The byte casts cannot overflow, because a span on the 9x9 board is at most 9.
            if (source.Cells.Count > 0)
            {
                ComputeCellBounds(source.Cells, out byte minX, out byte maxX, out byte minY, out byte maxY);
                footprintWidth = (byte)(maxX - minX + 1);
                footprintHeight = (byte)(maxY - minY + 1);
            }

            FormulaMetrics metrics = new FormulaMetrics(
                (ushort)compiledOperations.Count,
                footprintWidth,
                footprintHeight,
                (ushort)totalPotency,
                maxReach,
                baseCost,
                cooldownDef.DurationTicks
            );

            FormulaHash sourceHash = ComputeSourceHash(source);
            // The source hash covers the blueprint as the player built it, while the compiled hash
            // covers the emitted operations together with the derived metrics, targeting, costs,
            // cast and cooldown.
            FormulaHash compiledHash = ComputeCompiledHash(source.Id, compiledOperations, metrics, derivedTargeting, resolvedCosts, castDef, cooldownDef);
            CompiledAbilityFormula compiled = new CompiledAbilityFormula(
                source.Id,
                source.Revision,
                sourceHash,
                compiledHash,
                metrics,
                compiledOperations,
                resolvedCosts,
                derivedTargeting,
                castDef,
                cooldownDef
            );

            return new FormulaCompileResult(compiled, diagnostics);
        }

        /// <summary>
        /// This needs at least one cell, and both callers check Count &gt; 0 first. The minimum and
        /// maximum it returns are both inclusive.
        /// </summary>
        private static void ComputeCellBounds(IReadOnlyList<AbilityFormulaCell> cells, out byte minX, out byte maxX, out byte minY, out byte maxY)
        {
            minX = cells[0].Coordinate.X;
            maxX = minX;
            minY = cells[0].Coordinate.Y;
            maxY = minY;
            for (int i = 1; i < cells.Count; i++)
            {
                FormulaCoordinate coord = cells[i].Coordinate;
                if (coord.X < minX) { minX = coord.X; }
                if (coord.X > maxX) { maxX = coord.X; }
                if (coord.Y < minY) { minY = coord.Y; }
                if (coord.Y > maxY) { maxY = coord.Y; }
            }
        }

        private static bool ContainsHandle(IReadOnlyCollection<ContentHandle> handles, ContentHandle target)
        {
            foreach (ContentHandle handle in handles)
            {
                if (handle == target)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A prerequisite counts as met if its handle appears among the techniques, knowledge or
        /// titles, or matches any mastery entry's Mastery.
        /// </summary>
        private static bool IsPrerequisiteSatisfied(ProgressionSnapshot? progression, ContentHandle prereqHandle)
        {
            if (progression == null)
            {
                return false;
            }

            if (ContainsHandle(progression.Techniques, prereqHandle) ||
                ContainsHandle(progression.Knowledge, prereqHandle) ||
                ContainsHandle(progression.Titles, prereqHandle))
            {
                return true;
            }

            for (int i = 0; i < progression.Masteries.Count; i++)
            {
                if (progression.Masteries[i].Mastery == prereqHandle)
                {
                    return true;
                }
            }

            return false;
        }

        public static FormulaDirection RotateDirection(FormulaDirection dir, byte quarterTurns)
        {
            // This moves the direction's value through the cycle 1..4 by the given number of turns
            // and wraps around. For example, value 3 with 2 turns gives ((3-1+2)%4)+1 = 1.
            return (FormulaDirection)((((int)dir - 1 + quarterTurns) % 4) + 1);
        }

        public static FormulaDirection OppositeDirection(FormulaDirection dir)
        {
            // This is a rotation by two quarter turns, so the values pair up as 1↔3 and 2↔4.
            return (FormulaDirection)((((int)dir - 1 + 2) % 4) + 1);
        }

        private static void GetDirectionDelta(FormulaDirection dir, out int dx, out int dy)
        {
            // Y grows downward, so North steps to y-1. A value not named here gives a zero delta,
            // which points back at the cell itself.
            switch (dir)
            {
                case FormulaDirection.North: dx = 0; dy = -1; break;
                case FormulaDirection.East: dx = 1; dy = 0; break;
                case FormulaDirection.South: dx = 0; dy = 1; break;
                case FormulaDirection.West: dx = -1; dy = 0; break;
                default: dx = 0; dy = 0; break;
            }
        }

        private static bool ContainsOpcode(IReadOnlyList<CompiledFormulaOperation> ops, FormulaOpcode opcode)
        {
            for (int i = 0; i < ops.Count; i++)
            {
                if (ops[i].Opcode == opcode)
                {
                    return true;
                }
            }
            return false;
        }

        private static AbilityTargetingDefinition DeriveTargeting(IReadOnlyList<CompiledFormulaOperation> ops)
        {
            if (ContainsOpcode(ops, FormulaOpcode.TargetProjectile))
            {
                return new AbilityTargetingDefinition(AbilityTargetMode.Projectile, 20000, false);
            }
            else if (ContainsOpcode(ops, FormulaOpcode.TargetArea))
            {
                return new AbilityTargetingDefinition(AbilityTargetMode.Area, 20000, false);
            }
            else if (ContainsOpcode(ops, FormulaOpcode.TargetRange))
            {
                return new AbilityTargetingDefinition(AbilityTargetMode.Ranged, 30000, false);
            }
            return new AbilityTargetingDefinition(AbilityTargetMode.Self, 0, false);
        }

        private static FormulaHash ComputeCompiledHash(
            AbilityFormulaId id,
            IReadOnlyList<CompiledFormulaOperation> ops,
            FormulaMetrics metrics,
            AbilityTargetingDefinition targeting,
            IReadOnlyList<ResolvedAbilityCostDefinition> costs,
            AbilityCastDefinition cast,
            AbilityCooldownDefinition cooldown)
        {
            // The fields are written in a fixed order and with fixed widths, with enums narrowed
            // to ushort or byte. Changing that order or any width changes every compiled hash.
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(ms, System.Text.Encoding.UTF8, true))
                {
                    writer.Write(id.Value);
                    writer.Write((ushort)ops.Count);
                    foreach (CompiledFormulaOperation op in ops)
                    {
                        writer.Write((ushort)op.Opcode);
                        writer.Write((byte)op.OutputType);
                        writer.Write(op.LiteralValue);
                        writer.Write(op.Payload.Value);
                        writer.Write((ushort)op.InputOperationIndices.Count);
                        foreach (ushort input in op.InputOperationIndices)
                        {
                            writer.Write(input);
                        }
                    }

                    writer.Write(metrics.Complexity);
                    writer.Write(metrics.Width);
                    writer.Write(metrics.Height);
                    writer.Write(metrics.Potency);
                    writer.Write(metrics.ReachMillimeters);
                    writer.Write(metrics.ManaCost);
                    writer.Write(metrics.CooldownTicks);

                    writer.Write((byte)targeting.Mode);
                    writer.Write(targeting.MaximumRangeMillimeters);
                    writer.Write(targeting.RequiresLineOfSight);

                    writer.Write((ushort)costs.Count);
                    foreach (ResolvedAbilityCostDefinition cost in costs)
                    {
                        writer.Write(cost.Resource.Value);
                        writer.Write(cost.Amount);
                    }

                    writer.Write(cast.DurationTicks);
                    writer.Write(cast.AllowsMovement);
                    writer.Write(cooldown.DurationTicks);
                    writer.Write((byte)cooldown.Persistence);

                    // The flush pushes the writer's buffered bytes into the stream before ToArray
                    // reads it.
                    writer.Flush();
                    return FormulaHash.Compute(ms.ToArray());
                }
            }
        }

        private static FormulaHash ComputeSourceHash(AbilityFormulaBlueprint blueprint)
        {
            // Cells are written in list order, so the same layout listed in a different order
            // produces a different source hash. The owner and revision are included, so they
            // affect the hash as well.
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(ms, System.Text.Encoding.UTF8, true))
                {
                    writer.Write(CurrentCompilerVersion);
                    writer.Write(blueprint.Id.Value);
                    writer.Write(blueprint.Owner.Value);
                    writer.Write(blueprint.Revision);
                    writer.Write((byte)blueprint.Cells.Count);
                    for (int i = 0; i < blueprint.Cells.Count; i++)
                    {
                        AbilityFormulaCell cell = blueprint.Cells[i];
                        writer.Write(cell.Coordinate.X);
                        writer.Write(cell.Coordinate.Y);
                        writer.Write(cell.Piece.Value);
                        writer.Write(cell.QuarterTurns);
                        writer.Write(cell.LiteralValue);
                    }
                    writer.Flush();
                    return FormulaHash.Compute(ms.ToArray());
                }
            }
        }
    }
}
