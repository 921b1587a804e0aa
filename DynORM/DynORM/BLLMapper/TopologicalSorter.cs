using System;
using System.Collections.Generic;
using DynORM.BLLMapper.Helpers;
using System.Linq;
using DynORM.Mappers;
using DynORM.Enums;
using DynORM.ReferenceObjects;
using DynORM.ValueObjects;

namespace DynORM.BLLMapper
{
  public class TopologicalSorter
  {
    /// <summary>
    /// Depth-first sort in which children finish first, so dependencies get smaller keys than the
    /// objects that depend on them. Iterate the result in key order to get the dependency order.
    /// </summary>
    public static Dictionary<int, object> TopologicalSort(IEnumerable<object> graph, Func<object, IEnumerable<object>> children)
    {
      // black holds finished vertices and gray holds those still on the current path. Both are
      // lists, so membership tests compare with Equals and each lookup is linear.
      List<object> black = new List<object>();

      List<object> gray = new List<object>();
      Stack<object> uniqueStack = new Stack<object>();

      int currentNumber = 0;

      Dictionary<int, object> result = new Dictionary<int, object>();

      foreach (var vertex in graph)
      {
        // If it has already been traversed, skip it
        if (black.Contains(vertex))
          continue;

        // Push the node on the stack
        uniqueStack.Push(vertex);

        // Mark the node as being visited
        gray.Add(vertex);

        // The counter also advances on entry and on each push, so keys are increasing but not
        // consecutive. For example, a lone vertex is numbered 2, not 1.
        ++currentNumber;   // Just starting

        while (uniqueStack.Count != 0)
        {
          object u = uniqueStack.Peek();

          IEnumerable<object> childrenOfVertex = children(u);

          // Null children are indistinguishable from "no unfinished child", so a null entry stops
          // further children from being examined.
          object neighbour = childrenOfVertex.Where(poco => !black.Contains(poco)).FirstOrDefault();

          // If there is no neighbor of it
          if (neighbour == null)
          {
            // Unwind the stack, it's over for this case
            uniqueStack.Pop();

            gray.Remove(u);

            // Mark it as traversed
            black.Add(u);

            ++currentNumber;

            result.Add(currentNumber, u);
          }

          if (neighbour != null)
          {
            // An unfinished child already on the current path means a back edge, which is a cycle.
            if (gray.Contains(neighbour))
              throw new Exception("Cyclical reference was found.");
            if (!black.Contains(neighbour))
            {
              // Push the neighbor to stack
              uniqueStack.Push(neighbour);
              gray.Add(neighbour);
              ++currentNumber;
            }
          }
        } // While
      }

      return result;
    }

    /// <summary>
    /// Same algorithm as the overload above, except the children callback also receives the whole
    /// graph so that it can resolve references among its members.
    /// </summary>
    public static Dictionary<int, object> TopologicalSort(IEnumerable<object> graph, Func<object, IEnumerable<object>, IEnumerable<object>> children)
    {
      List<object> black = new List<object>();

      List<object> gray = new List<object>();
      Stack<object> uniqueStack = new Stack<object>();

      int currentNumber = 0;

      Dictionary<int, object> result = new Dictionary<int, object>();

      foreach (var vertex in graph)
      {
        // If it has already been traversed, skip it
        if (black.Contains(vertex))
          continue;

        // Push the node on the stack
        uniqueStack.Push(vertex);

        // Mark the node as being visited
        gray.Add(vertex);

        ++currentNumber;   // Just starting

        while (uniqueStack.Count != 0)
        {
          object u = uniqueStack.Peek();

          IEnumerable<object> childrenOfVertex = children(u, graph);

          object neighbour = childrenOfVertex.Where(poco => !black.Contains(poco)).FirstOrDefault();

          // If there is no neighbor of it
          if (neighbour == null)
          {
            // Unwind the stack, it's over for this case
            uniqueStack.Pop();

            gray.Remove(u);

            // Mark it as traversed
            black.Add(u);

            ++currentNumber;

            result.Add(currentNumber, u);
          }

          if (neighbour != null)
          {
            if (gray.Contains(neighbour))
              throw new Exception("Cyclical reference was found.");
            if (!black.Contains(neighbour))
            {
              // Push the neighbor to stack
              uniqueStack.Push(neighbour);
              gray.Add(neighbour);
              ++currentNumber;
            }
          }
        } // While
      }

      return result;
    }
  }
}
