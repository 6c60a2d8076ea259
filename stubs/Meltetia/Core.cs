// Stand-in of the Meltetia netcode core (namespace Meltetia): an engine with a tick counter, players
// and their inputs, and plain bounds maths, with only the members that the project calls and the
// few that the host's part needs.
using System;
using System.Numerics;

namespace Meltetia
{
    public interface IMeltetiaComponent
    {
        void Init(MeltetiaEngine engine);
        void Reset();
        void NetworkFixedUpdate();
        void NetworkRender();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecutionOrderAttribute : Attribute
    {
        public ExecutionOrderAttribute(int order) { }
    }

    public class MeltetiaConfig
    {
        /// <summary>Simulated ticks per captured server tick.</summary>
        public int ServerDivisor = 1;
        public int MaxSnapshots = 32;
        public bool EnableLagCompensationDebug;
    }

    public class MeltetiaEngine
    {
        public MeltetiaConfig _config;
        public MeltetiaConfig Config => _config;

        public bool IsServer { get; }
        public bool IsClient => !IsServer;
        public Tick AuthoritativeTick;

        /// <summary>The lag compensation it was given; null when lag compensation is off.</summary>
        public IMeltetiaComponent LagCompensation { get; }
        public Simulation ClientSimulation { get; } = new Simulation();

        public MeltetiaEngine(bool isServer, MeltetiaConfig config, IMeltetiaComponent lagCompensation)
        {
            IsServer = isServer;
            _config = config;
            LagCompensation = lagCompensation;
            LagCompensation?.Init(this);
        }
    }

    public struct Tick
    {
        public static readonly Tick InvalidTick = new Tick(-1);

        public int TickValue;
        public bool IsValid => TickValue >= 0;

        public Tick(int tickValue) { TickValue = tickValue; }

        public static Tick operator +(Tick tick, int ticks) => new Tick(tick.TickValue + ticks);
        public static Tick operator -(Tick tick, int ticks) => new Tick(tick.TickValue - ticks);
        /// <summary>A slot in a ring of modulus entries, never negative.</summary>
        public static int operator %(Tick tick, int modulus) => (tick.TickValue % modulus + modulus) % modulus;

        public override string ToString() => IsValid ? TickValue.ToString() : "Invalid";
    }

    public struct NetworkPlayerId
    {
        public int Id;

        public NetworkPlayerId(int id) { Id = id; }
    }

    public class NetworkPlayer
    {
        public NetworkPlayerId PlayerId;
    }

    /// <summary>A player as the server sees it.</summary>
    public class ServerConnection : NetworkPlayer
    {
        public MeltetiaEngine Engine { get; }
        public Simulation SimulationData { get; } = new Simulation();

        public ServerConnection(MeltetiaEngine engine, int playerId)
        {
            Engine = engine;
            PlayerId = new NetworkPlayerId(playerId);
        }
    }

    public class Simulation
    {
        /// <summary>The input being simulated; null when there is none.</summary>
        public SimulationInput CurrentInput;
    }

    /// <summary>A player's input: the server tick that the player saw, and how far between it and
    /// the next the player's view was.</summary>
    public class SimulationInput
    {
        public Tick SrvTick;
        public float Alpha;
    }

    /// <summary>A networked object.</summary>
    public class Entity
    {
        public NetworkPlayer InputSource;
    }

    /// <summary>An axis-aligned box, as Unity's Bounds behaves.</summary>
    public struct MeltetiaBounds
    {
        public Vector3 Center;
        public Vector3 Extents;

        public MeltetiaBounds(Vector3 center, Vector3 size)
        {
            Center = center;
            Extents = size / 2f;
        }

        public Vector3 Size => Extents * 2f;

        public Vector3 Min
        {
            get => Center - Extents;
            set => SetMinMax(value, Max);
        }

        public Vector3 Max
        {
            get => Center + Extents;
            set => SetMinMax(Min, value);
        }

        void SetMinMax(Vector3 min, Vector3 max)
        {
            Extents = (max - min) / 2f;
            Center = min + Extents;
        }

        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(Min, point), Vector3.Max(Max, point));

        public void Encapsulate(MeltetiaBounds bounds)
        {
            Encapsulate(bounds.Min);
            Encapsulate(bounds.Max);
        }
    }

    public static class MeltetiaUtils
    {
        public static float Lerp(float a, float b, float t) => a + (b - a) * t;
    }
}
