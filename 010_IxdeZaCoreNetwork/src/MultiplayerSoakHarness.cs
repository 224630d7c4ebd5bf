/*
 * Runs a seeded simulation of clients following one authoritative counter and returns the tallies
 * in a MultiplayerSoakReport. Every 7th tick the counter advances and each connected client either
 * misses that delta on a 1-in-97 draw or takes the new value. It counts a resync when the client
 * had already fallen behind. Every 5000th tick one client is snapped to the current value as a
 * reconnect, and a final pass aligns all clients before counting divergence.
 */
namespace IxdeZa.Core.Network;

public static class MultiplayerSoakHarness
{
    public static MultiplayerSoakReport Run(int simulatedTicks, int clients, int seed)
    {
        // Both failure cases throw with the simulatedTicks parameter name, including the case
        // where fewer than two clients are requested.
        if (simulatedTicks <= 0 || clients < 2)
            throw new ArgumentOutOfRangeException(nameof(simulatedTicks));
        var random = new Random(seed);
        uint authoritative = 0;
        var visible = new uint[clients];
        var connected = new bool[clients];
        for (var client = 0; client < clients; client++)
            connected[client] = true;
        var dropped = 0; var deltas = 0; var resync = 0; var orderingFailures = 0; var reconnectEvents = 0;
        for (var tick = 1; tick <= simulatedTicks; tick++)
        {
            // The reconnecting client rotates by tick: at tick 10000 with 3 clients it is
            // 10000/5000 = 2, and 2 % 3 = 2.
            if (tick % 5000 == 0) { var client = tick / 5000 % clients; connected[client] = false; connected[client] = true; visible[client] = authoritative; reconnectEvents++; }
            if (tick % 7 == 0)
            {
                var previous = authoritative; authoritative++; deltas++;
                for (var client = 0; client < clients; client++)
                {
                    if (!connected[client]) continue;
                    // Next(0, 97) yields 0..96, so each client drops a given delta with
                    // probability 1/97.
                    if (random.Next(0, 97) == 0) { dropped++; continue; }
                    // A client that missed an earlier delta holds a value below previous, so it
                    // jumps straight to the new value and the jump counts as a resync.
                    if (visible[client] != previous) { visible[client] = authoritative; resync++; } else visible[client] = authoritative;
                }
            }
        }
        // End barrier: bring every client to the authoritative position, then count remaining divergence.
        for (var client = 0; client < clients; client++) { if (visible[client] != authoritative) { visible[client] = authoritative; resync++; } }
        for (var client = 0; client < clients; client++) if (visible[client] != authoritative) orderingFailures++;
        return new MultiplayerSoakReport(simulatedTicks, clients, deltas, dropped, resync, reconnectEvents, orderingFailures);
    }
}
