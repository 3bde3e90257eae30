using System;
using System.Collections.Generic;

namespace Scenes.Grid.Scenes.Process.Scripts.Demo;

/// <summary>
/// Sizes each column in proportion to its longest cell, down to a readable floor.
///
/// Columns that would fall below the floor are pinned at it and the remaining space is shared among the others.
/// </summary>
public sealed class DemoColumnLayout
{
    /// <summary>
    /// The narrowest a column is allowed to become, in metres.
    /// </summary>
    private const float MinColumnWidth = 0.25f;

    /// <summary>
    /// The widest a column is allowed to become, in metres.
    /// </summary>
    private const float MaxColumnWidth = 20f;

    /// <summary>
    /// The readable floor each column keeps when space allows.
    /// </summary>
    private readonly float _floor;

    /// <summary>
    /// Initializes a new instance of the <see cref="DemoColumnLayout"/> class.
    /// </summary>
    /// <param name="floor">The narrowest a column is allowed to become, in metres.</param>
    public DemoColumnLayout(float floor = 0.4f)
    {
        _floor = floor;
    }

    /// <summary>
    /// Computes each column's width so the row fits the surface.
    /// </summary>
    /// <param name="table">The loaded table.</param>
    /// <param name="budget">The usable width of the surface, in metres.</param>
    /// <returns>One width per column, in order.</returns>
    public float[] Widths(DemoTable table, float budget)
    {
        int count = table.Headers.Count;
        float[] widths = new float[count];

        if (count == 0)
        {
            return widths;
        }

        float[] need = new float[count];
        for (int c = 0; c < count; c++)
        {
            // A width of at least 1 keeps an empty column from needing zero space. This assumes
            // every row has one cell per header, as the parser guarantees.
            int longest = Math.Max(1, table.Headers[c].Length);
            foreach (IReadOnlyList<string> row in table.Rows)
            {
                longest = Math.Max(longest, row[c].Length);
            }

            need[c] = longest;
        }

        // With too many columns for the floor, the floor shrinks so every column still fits the budget.
        float floor = Math.Min(_floor, budget / count);

        bool[] pinned = new bool[count];
        // At most count rounds are needed, since each round that continues pins at least one more
        // column.
        for (int round = 0; round < count; round++)
        {
            float space = budget;
            float demand = 0f;
            for (int c = 0; c < count; c++)
            {
                if (pinned[c])
                {
                    space -= floor;
                }
                else
                {
                    demand += need[c];
                }
            }

            bool grew = false;
            for (int c = 0; c < count; c++)
            {
                if (pinned[c])
                {
                    widths[c] = floor;
                    continue;
                }

                // Unpinned columns share the leftover space in proportion to their longest cell.
                // For example, with a budget of 2, needs of 1 and 3 give 0.5 and 1.5.
                widths[c] = demand > 0f ? space * need[c] / demand : floor;

                // A column below the floor is pinned at it, and the rest re-share what remains in the next round.
                if (widths[c] < floor)
                {
                    pinned[c] = true;
                    grew = true;
                }
            }

            if (!grew)
            {
                break;
            }
        }

        for (int c = 0; c < count; c++)
        {
            // The final clamp can push the total past the budget, such as when many columns are
            // raised to the 0.25 minimum.
            widths[c] = Math.Min(MaxColumnWidth, Math.Max(MinColumnWidth, widths[c]));
        }

        return widths;
    }
}
