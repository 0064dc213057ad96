/*
 * Groups input geometries into a DAG of roots and the members that equal a root up to a
 * quarter-turn rotation, an optional mirror and a translation. Nodes are visited in order. Each
 * node is compared only with roots found earlier, and only with those whose Item3 and Item4 match
 * its own; Item2 is not compared. The first root that yields a transform gets an edge to the node,
 * carrying that transform. A node with no match becomes a new root.
 */
using Geometry;
using Geometry.Float;
using System;
using System.Collections.Generic;
using System.Linq;
using Utils.Graph;

namespace Planning.Cluster
{
    public static class ClusterInputs
    {
        /// <summary>
        /// Points within one unit count as the same.
        /// </summary>
        private const double Tolerance = 1.0;

        public static DAG<Tuple<InputGeometryFloat, int, int, int>, EnrichedEdge<TransformFloat>> Run(List<Tuple<InputGeometryFloat, int, int, int>> nodes)
        {
            var graph = new DAG<Tuple<InputGeometryFloat, int, int, int>, EnrichedEdge<TransformFloat>>();
            var roots = new List<int>();
            foreach (var node in nodes)
            {
                var index = graph.AddNode(node);
                TransformFloat transform = null;
                // The lambda stores the transform as a side effect. It is assigned only while
                // candidates keep failing, so it stays non-null exactly when a root matched;
                // otherwise FirstOrDefault's 0 is never used.
                var root = roots.FirstOrDefault(r =>
                {
                    var candidate = graph.Nodes[r];
                    return candidate.Item3 == node.Item3 && candidate.Item4 == node.Item4 && (transform = FindTransform(candidate.Item1, node.Item1)) != null;
                });
                if (transform == null)
                {
                    roots.Add(index);
                }
                else
                {
                    graph.AddEdge(new EnrichedEdge<TransformFloat>(root, index, transform));
                }
            }
            return graph;
        }

        private static TransformFloat FindTransform(InputGeometryFloat root, InputGeometryFloat member)
        {
            // Different counts of corners, facades or entrance points can never match, so the
            // search stops early.
            if (root.Boundary.Count != member.Boundary.Count || root.Facades.Count != member.Facades.Count || root.EntrancePoints.Count != member.EntrancePoints.Count)
            {
                return null;
            }
            foreach (var reflection in new[] { false, true })
            {
                // Eight candidates in all: two mirror states times four quarter turns.
                for (var k = 0; k < 4; k++)
                {
                    // The translation matches the bounding-box min corners and is rounded to whole mm,
                    // as plans are translated in integer coordinates.
                    var turned = new TransformFloat(reflection, k * Math.PI / 2, new Point2D(0, 0));
                    // Example: root square (0,0), (10,0), (10,10), (0,10) with member (100,0) to
                    // (110,10): at k = 0 without mirror the minimum corners differ by (100,0),
                    // which becomes the translation.
                    var moved = root.Boundary.Select(turned.Apply).ToList();
                    var translation = new Point2D(
                        Math.Round(member.Boundary.Min(p => p.X) - moved.Min(p => p.X)),
                        Math.Round(member.Boundary.Min(p => p.Y) - moved.Min(p => p.Y)));
                    var transform = new TransformFloat(reflection, k * Math.PI / 2, translation);
                    // The boundary may start at any corner and run in either direction. Every
                    // member facade and entrance must match some root item, but two member items
                    // may match the same root item.
                    if (SameCycle(root.Boundary.Select(transform.Apply).ToList(), member.Boundary)
                        && member.Facades.All(f => root.Facades.Any(r => SameLine(r.Select(transform.Apply).ToList(), f)))
                        && member.EntrancePoints.All(e => root.EntrancePoints.Any(r => Close(transform.Apply(r), e))))
                    {
                        return transform;
                    }
                }
            }
            return null;
        }

        private static bool Close(Point2D a, Point2D b)
        {
            return Geo.Distance(a, b) <= Tolerance;
        }

        private static bool SameCycle(List<Point2D> a, List<Point2D> b)
        {
            var n = a.Count;
            for (var shift = 0; shift < n; shift++)
            {
                foreach (var direction in new[] { 1, -1 })
                {
                    // The double modulo keeps negative offsets in range: with n = 4, shift 0,
                    // direction -1 and j = 1, (-1 % 4 + 4) % 4 = 3.
                    if (Enumerable.Range(0, n).All(j => Close(a[j], b[((shift + direction * j) % n + n) % n])))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool SameLine(List<Point2D> a, List<Point2D> b)
        {
            // Lines must have equal length and may match forwards or backwards.
            return a.Count == b.Count
                && (a.Zip(b, Close).All(c => c) || a.AsEnumerable().Reverse().Zip(b, Close).All(c => c));
        }
    }
}
