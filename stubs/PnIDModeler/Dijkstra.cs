// Stand-in for the small generic shortest-path library ("Dijkstra") the add-in searches Revit
// connector graphs with. It is a static class in RevitModelingHost.Utilities, the namespace
// src/PnIDMappingHelper.cs imports, so that "Dijkstra.X" resolves there.
using System;
using System.Collections.Generic;

namespace RevitModelingHost.Utilities
{
    public static class Dijkstra
    {
        /// <summary>A graph node. Nodes that are Equal are one node of the graph.</summary>
        public abstract class Node<TWeight, TLabel> : IEquatable<Node<TWeight, TLabel>>
        {
            /// <summary>Whether the search ends at this node.</summary>
            public abstract bool IsFinal { get; }

            /// <summary>The edges leaving this node.</summary>
            public abstract IEnumerable<Edge<TWeight, TLabel>> Edges { get; }

            public abstract bool Equals(Node<TWeight, TLabel> other);

            public abstract override int GetHashCode();

            public override bool Equals(object obj)
            {
                var other = obj as Node<TWeight, TLabel>;
                return other != null && Equals(other);
            }
        }

        /// <summary>An edge: its weight, its label and the node it leads to.</summary>
        public sealed class Edge<TWeight, TLabel>
        {
            public Edge(TWeight weight, TLabel label, Node<TWeight, TLabel> node)
            {
                Weight = weight;
                Label = label;
                Node = node;
            }

            internal TWeight Weight { get; private set; }

            internal TLabel Label { get; private set; }

            internal Node<TWeight, TLabel> Node { get; private set; }
        }

        public static class DijkstrasAlgorithm
        {
            /// <summary>
            /// Finds the cheapest path from start to the nearest final node. Returns a List of the
            /// labels of the path's edges in order, and its total weight (initial plus the edge
            /// weights, summed with add). When no final node can be reached, or start is final,
            /// the list is empty; the weight is then default when unreachable.
            /// </summary>
            public static IEnumerable<TLabel> Run<TWeight, TLabel>(Node<TWeight, TLabel> start, TWeight initial,
                Func<TWeight, TWeight, TWeight> add, out TWeight totalWeight) where TWeight : IComparable<TWeight>
            {
                if (start == null) throw new ArgumentNullException(nameof(start));
                if (add == null) throw new ArgumentNullException(nameof(add));

                var distance = new Dictionary<Node<TWeight, TLabel>, TWeight> { { start, initial } };
                var previous = new Dictionary<Node<TWeight, TLabel>, Edge<TWeight, TLabel>>();
                var from = new Dictionary<Node<TWeight, TLabel>, Node<TWeight, TLabel>>();
                var done = new HashSet<Node<TWeight, TLabel>>();
                var open = new List<Node<TWeight, TLabel>> { start };

                while (open.Count > 0)
                {
                    // The open node nearest to start; ties go to the one opened first.
                    int best = 0;
                    for (int i = 1; i < open.Count; i++)
                    {
                        if (distance[open[i]].CompareTo(distance[open[best]]) < 0)
                            best = i;
                    }
                    Node<TWeight, TLabel> node = open[best];
                    open.RemoveAt(best);
                    done.Add(node);

                    if (node.IsFinal)
                    {
                        totalWeight = distance[node];
                        var labels = new List<TLabel>();
                        Node<TWeight, TLabel> at = node;
                        while (previous.ContainsKey(at))
                        {
                            labels.Add(previous[at].Label);
                            at = from[at];
                        }
                        labels.Reverse();
                        return labels;
                    }

                    foreach (Edge<TWeight, TLabel> edge in node.Edges)
                    {
                        Node<TWeight, TLabel> next = edge.Node;
                        if (next == null || done.Contains(next))
                            continue;
                        TWeight weight = add(distance[node], edge.Weight);
                        TWeight known;
                        bool seen = distance.TryGetValue(next, out known);
                        if (!seen || weight.CompareTo(known) < 0)
                        {
                            distance[next] = weight;
                            previous[next] = edge;
                            from[next] = node;
                            if (!seen)
                                open.Add(next);
                        }
                    }
                }

                totalWeight = default(TWeight);
                return new List<TLabel>();
            }
        }
    }
}
