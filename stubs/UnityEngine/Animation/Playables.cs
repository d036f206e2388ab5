// Stand-in for Unity's Playables API (graphs, mixers, clip playables, animation outputs): the graph keeps
// its nodes, connections, weights and times; a playing graph advances its playables with the frame clock,
// Evaluate(dt) advances a Manual one. Clips carry no curves, so evaluating poses nothing.
using System.Collections.Generic;
using UnityEngine.Animations;
using UnityEngine.StandIn;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1, UnscaledGameTime = 2, Manual = 3 }

    internal sealed class GraphData
    {
        internal static readonly List<GraphData> s_live = new List<GraphData>();
        static GraphData()
        {
            Host.Ticks += () =>
            {
                // Every mode but Manual advances by the same Time.deltaTime here, so
                // UnscaledGameTime and DSPClock graphs follow the game clock, whereas Unity drives
                // them from unscaled time and the audio clock.
                foreach (var g in s_live.ToArray())
                    if (g.playing && g.mode != DirectorUpdateMode.Manual) g.Advance(Time.deltaTime);
            };
            Host.Resetting += () => s_live.Clear();
        }

        internal bool playing, destroyed;
        internal DirectorUpdateMode mode = DirectorUpdateMode.GameTime;
        internal readonly List<Node> nodes = new List<Node>();
        internal readonly List<OutputData> outputs = new List<OutputData>();

        /// <summary>Advances every playable reached from an output; a node's delta is its parent's times its speed.</summary>
        internal void Advance(float dt)
        {
            var seen = new HashSet<Node>();
            foreach (var o in outputs) if (o.source != null) o.source.Advance(dt, seen);
        }
    }

    internal sealed class Node
    {
        internal GraphData graph;
        internal bool destroyed;
        internal double time, speed = 1;
        internal AnimationClip clip;
        internal readonly List<Node> inputs = new List<Node>();
        internal readonly List<float> weights = new List<float>();

        internal bool Valid => !destroyed && !graph.destroyed;

        internal void Advance(double dt, HashSet<Node> seen)
        {
            if (destroyed || !seen.Add(this)) return;
            double d = dt * speed;
            time += d;
            foreach (var n in inputs) n?.Advance(d, seen);
        }

        internal void SetInputCount(int n)
        {
            while (inputs.Count < n) { inputs.Add(null); weights.Add(0f); }
        }
    }

    internal sealed class OutputData
    {
        internal GraphData graph;
        internal Node source;
    }

    public struct PlayableHandle { internal Node m_node; }

    public struct PlayableOutputHandle { internal OutputData m_output; }

    public interface IPlayable { PlayableHandle GetHandle(); }
    public interface IPlayableOutput { PlayableOutputHandle GetHandle(); }

    public struct PlayableGraph
    {
        internal GraphData m_data;

        public static PlayableGraph Create(string name)
        {
            var g = new GraphData();
            GraphData.s_live.Add(g);
            return new PlayableGraph { m_data = g };
        }

        public bool IsValid() => m_data != null && !m_data.destroyed;
        public void SetTimeUpdateMode(DirectorUpdateMode value) { if (IsValid()) m_data.mode = value; }
        public void Play() { if (IsValid()) m_data.playing = true; }
        public void Evaluate(float deltaTime) { if (IsValid()) m_data.Advance(deltaTime); }

        public void Destroy()
        {
            if (!IsValid()) return;
            m_data.destroyed = true;
            m_data.playing = false;
            foreach (var n in m_data.nodes) n.destroyed = true;
            GraphData.s_live.Remove(m_data);
        }

        public void DestroyPlayable<U>(U playable) where U : struct, IPlayable
        {
            var n = playable.GetHandle().m_node;
            if (n == null || !n.Valid) return;
            n.destroyed = true;
            foreach (var other in n.graph.nodes)
                for (int i = 0; i < other.inputs.Count; i++) if (other.inputs[i] == n) other.inputs[i] = null;
            foreach (var o in n.graph.outputs) if (o.source == n) o.source = null;
            n.graph.nodes.Remove(n);
        }

        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort)
            where U : struct, IPlayable where V : struct, IPlayable
            => PlayableExtensions.Link(source.GetHandle().m_node, destination.GetHandle().m_node, destinationInputPort);

        public void Disconnect<U>(U input, int inputPort) where U : struct, IPlayable => input.DisconnectInput(inputPort);

        internal Node NewNode(int inputCount, AnimationClip clip)
        {
            var n = new Node { graph = m_data, clip = clip };
            n.SetInputCount(inputCount);
            m_data.nodes.Add(n);
            return n;
        }
    }

    public static class PlayableExtensions
    {
        static Node N<U>(U p) where U : struct, IPlayable
        {
            var n = p.GetHandle().m_node;
            return n != null && n.Valid ? n : null;
        }

        internal static bool Link(Node src, Node dst, int port)
        {
            if (src == null || dst == null || !src.Valid || !dst.Valid || port < 0 || src.graph != dst.graph) return false;
            dst.SetInputCount(port + 1);
            if (dst.inputs[port] != null) return false;
            dst.inputs[port] = src;
            return true;
        }

        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => N(playable) != null;

        public static double GetTime<U>(this U playable) where U : struct, IPlayable => N(playable)?.time ?? 0;
        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable { var n = N(playable); if (n != null) n.time = value; }
        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable { var n = N(playable); if (n != null) n.speed = value; }
        /// <summary>Clips carry no curves and time runs on, so a duration changes nothing here.</summary>
        public static void SetDuration<U>(this U playable, double value) where U : struct, IPlayable { }
        public static float GetInputWeight<U>(this U playable, int inputIndex) where U : struct, IPlayable
        {
            var n = N(playable);
            return n != null && inputIndex >= 0 && inputIndex < n.weights.Count ? n.weights[inputIndex] : 0f;
        }
        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable
        {
            var n = N(playable);
            if (n == null || inputIndex < 0) return;
            n.SetInputCount(inputIndex + 1);
            n.weights[inputIndex] = weight;
        }

        public static int ConnectInput<U, V>(this U playable, int inputIndex, V sourcePlayable, int sourceOutputIndex)
            where U : struct, IPlayable where V : struct, IPlayable
            => Link(N(sourcePlayable), N(playable), inputIndex) ? inputIndex : -1;
        public static void DisconnectInput<U>(this U playable, int inputPort) where U : struct, IPlayable
        {
            var n = N(playable);
            if (n != null && inputPort >= 0 && inputPort < n.inputs.Count) n.inputs[inputPort] = null;
        }
    }

    public static class PlayableOutputExtensions
    {
        public static void SetSourcePlayable<U, V>(this U output, V value) where U : struct, IPlayableOutput where V : struct, IPlayable
        {
            var o = output.GetHandle().m_output;
            if (o != null && !o.graph.destroyed) o.source = value.GetHandle().m_node;
        }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationMixerPlayable : IPlayable
    {
        internal Node m_node;
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0)
            => new AnimationMixerPlayable { m_node = graph.IsValid() ? graph.NewNode(inputCount, null) : null };
        public PlayableHandle GetHandle() => new PlayableHandle { m_node = m_node };
    }

    public struct AnimationClipPlayable : IPlayable
    {
        internal Node m_node;
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
            => new AnimationClipPlayable { m_node = graph.IsValid() ? graph.NewNode(0, clip) : null };
        public PlayableHandle GetHandle() => new PlayableHandle { m_node = m_node };

        public AnimationClip GetAnimationClip() => m_node?.clip;
        /// <summary>Nothing is posed, so there are no feet to hold.</summary>
        public void SetApplyFootIK(bool value) { }
    }

    public struct AnimationPlayableOutput : IPlayableOutput
    {
        internal OutputData m_output;
        /// <summary>
        /// The name and the target Animator are not stored, so the output drives no Animator here,
        /// whereas Unity's output applies the graph's result to its target.
        /// </summary>
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            if (!graph.IsValid()) return default;
            var o = new OutputData { graph = graph.m_data };
            graph.m_data.outputs.Add(o);
            return new AnimationPlayableOutput { m_output = o };
        }
        public PlayableOutputHandle GetHandle() => new PlayableOutputHandle { m_output = m_output };
    }
}
