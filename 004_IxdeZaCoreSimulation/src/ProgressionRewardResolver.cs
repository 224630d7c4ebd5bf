namespace IxdeZa.Core.Simulation;
