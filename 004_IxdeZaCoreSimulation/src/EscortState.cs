/*
 * Escort states from 1; Active, InProgress and OnRoute all equal Moving, and UnderAttack equals
 * Threatened.
 */
using IxdeZa.Core.Content;

namespace IxdeZa.Core.Simulation;

public enum EscortState : byte
{
    Waiting = 1, Moving, Threatened, Recovering, Arrived, Failed,
    Active = Moving,
    InProgress = Moving,
    OnRoute = Moving,
    UnderAttack = Threatened
}
