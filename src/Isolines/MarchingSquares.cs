/*
 * Traces the contour lines of a 2D grid at one level. Each 2x2 cell finds the edges its corners
 * cross, stores one interpolated point per edge id, and links those edge ids as neighbours.
 * Neighbouring cells share edge ids, so the segments join into lines. The linked points are then
 * walked into lines, starting from endpoints first. A grid with fewer than two rows or two columns
 * has no cells and gives no lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Isolines.Algo
{
  /// <summary>
  /// Contour lines of a sampled field at a level, by marching squares. Points are in grid
  /// coordinates (x = column, y = row); a closed line repeats its first point at the end.
  /// </summary>
  public static class MarchingSquares
  {
    public static List<List<Tuple<double, double>>> GetLines(double[,] _values, double _level)
    {
      int rows = _values.GetLength(0), columns = _values.GetLength(1);
      var points = new Dictionary<long, Tuple<double, double>>();
      var neighbours = new Dictionary<long, List<long>>();

      // Each grid point owns the horizontal edge to its right (even id) and the vertical edge
      // below it (odd id). For example, with 10 columns, the vertical edge at x 3, y 2 is (2 * 10
      // + 3) * 2 + 1 = 47.
      long Edge(int _x, int _y, bool _vertical) => ((long)_y * columns + _x) * 2 + (_vertical ? 1 : 0);
      Tuple<double, double> Cut(int _x0, int _y0, int _x1, int _y1)
      {
        double a = _values[_y0, _x0], b = _values[_y1, _x1];
        // The cut point is found by linear interpolation along the edge. For example, with a = 10,
        // b = 30 and level 20, t is 0.5. Equal end values fall back to the midpoint.
        double t = a == b ? 0.5 : (_level - a) / (b - a);
        return Tuple.Create(_x0 + (_x1 - _x0) * t, _y0 + (_y1 - _y0) * t);
      }
      // Each link is stored in both directions, so an edge id ends up with one neighbour at the
      // end of an open line and two elsewhere.
      void Link(long _a, long _b)
      {
        foreach (var pair in new[] { Tuple.Create(_a, _b), Tuple.Create(_b, _a) })
        {
          if (!neighbours.TryGetValue(pair.Item1, out var list))
          {
            neighbours[pair.Item1] = list = new List<long>();
          }
          list.Add(pair.Item2);
        }
      }

      for (int y = 0; y + 1 < rows; y++)
      {
        for (int x = 0; x + 1 < columns; x++)
        {
          // Edges: 0 top, 1 right, 2 bottom, 3 left; corners clockwise from the top left.
          long[] edges = { Edge(x, y, false), Edge(x + 1, y, true), Edge(x, y + 1, false), Edge(x, y, true) };
          // A corner equal to the level counts as above.
          bool[] above = { _values[y, x] >= _level, _values[y, x + 1] >= _level, _values[y + 1, x + 1] >= _level, _values[y + 1, x] >= _level };
          var cut = new List<int>();
          for (int e = 0; e < 4; e++)
          {
            // Edge e runs between corner e and corner e + 1, so it is cut when those two corners
            // fall on different sides of the level.
            if (above[e] != above[(e + 1) % 4])
            {
              cut.Add(e);
            }
          }
          // Sides change an even number of times around the cell, so only 0, 2 or 4 cut edges are
          // possible.
          if (cut.Count == 0)
          {
            continue;
          }
          foreach (int e in cut)
          {
            long id = edges[e];
            // An edge shared with an earlier cell keeps the point already computed, so both cells
            // refer to the same point.
            if (!points.ContainsKey(id))
            {
              points[id] = e == 0 ? Cut(x, y, x + 1, y) : e == 1 ? Cut(x + 1, y, x + 1, y + 1) : e == 2 ? Cut(x, y + 1, x + 1, y + 1) : Cut(x, y, x, y + 1);
            }
          }
          if (cut.Count == 2)
          {
            Link(edges[cut[0]], edges[cut[1]]);
          }
          else
          {
            // Saddle: the centre value decides which corners are joined.
            bool centre_above = (_values[y, x] + _values[y, x + 1] + _values[y + 1, x + 1] + _values[y + 1, x]) / 4 >= _level;
            // When the centre is on the same side as the top-left corner, linking top with right
            // and bottom with left isolates the top-right and bottom-left corners.
            if (centre_above == above[0])
            {
              Link(edges[0], edges[1]);
              Link(edges[2], edges[3]);
            }
            else
            {
              Link(edges[3], edges[0]);
              Link(edges[1], edges[2]);
            }
          }
        }
      }

      var lines = new List<List<Tuple<double, double>>>();
      var visited = new HashSet<long>();
      // Open lines start at an end (one neighbour); closed ones anywhere.
      foreach (long start in neighbours.Keys.OrderBy(id => neighbours[id].Count == 1 ? 0 : 1).ToList())
      {
        if (visited.Contains(start))
        {
          continue;
        }
        var line = new List<Tuple<double, double>>();
        long current = start, previous = -1;
        while (true)
        {
          visited.Add(current);
          line.Add(points[current]);
          // Edge ids are never negative, so -1 means that no unvisited neighbour is left.
          long next = neighbours[current].FirstOrDefault(id => id != previous && !visited.Contains(id), -1);
          if (next < 0)
          {
            // A walk that ends next to its start is a loop and is closed by repeating the start
            // point. Requiring more than two points keeps a two-point segment from being closed.
            if (neighbours[current].Contains(start) && line.Count > 2)
            {
              line.Add(points[start]);
            }
            break;
          }
          previous = current;
          current = next;
        }
        lines.Add(line);
      }
      return lines;
    }
  }
}
