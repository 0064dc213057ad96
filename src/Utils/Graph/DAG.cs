/*
 * A directed graph whose nodes sit in a list and are named by their position. Edges carry From and
 * To as those positions, optionally with attached data, and every query scans the whole edge list.
 */
using System.Collections.Generic;
using System.Linq;

namespace Utils.Graph
{
    public class Edge
    {
        public int From { get; set; }
        public int To { get; set; }
    }

    public class EnrichedEdge<T> : Edge
    {
        public EnrichedEdge(int from, int to, T data)
        {
            From = from;
            To = to;
            Data = data;
        }

        public T Data { get; set; }
    }

    public class DAG<TNode, TEdge> where TEdge : Edge
    {
        private readonly List<TEdge> edges = new List<TEdge>();

        public List<TNode> Nodes { get; } = new List<TNode>();

        public int AddNode(TNode node)
        {
            Nodes.Add(node);
            // The new node's index; adding the same node twice gives it two indices.
            return Nodes.Count - 1;
        }

        public void AddEdge(TEdge edge)
        {
            edges.Add(edge);
        }

        public IEnumerable<int> NodesWithoutIncomingEdges()
        {
            // A node counts when no edge points to it; each node scans every edge, so cost grows
            // with nodes times edges.
            return Enumerable.Range(0, Nodes.Count).Where(i => edges.All(e => e.To != i));
        }

        public IEnumerable<TEdge> GetOutgoingEdges(int node)
        {
            return edges.Where(e => e.From == node);
        }

        public IEnumerable<int> GetOutgoingNodeIndices(int node)
        {
            return GetOutgoingEdges(node).Select(e => e.To);
        }
    }
}
