using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Grid A* route between two points over cell edges probed by a blocking test. A diagonal
/// step needs its orthogonal edges open, so the route never cuts a blocked corner.
/// </summary>
public sealed class GuidanceRoute
{
    /// <summary>
    /// The window is 256 cells of 0.32 units, 81.92 units per side. NEAR is 3 cells.
    /// </summary>
    public const float CELL = 0.32f;
    public const int SIZE = 256;
    public const int MAX_EXPANSIONS = 6000;
    public const float NEAR = 0.96f;
    const int COUNT = SIZE * SIZE;
    /// <summary>
    /// The window moves in 16-cell jumps (5.12 units), so small moves keep the edge cache.
    /// </summary>
    const int ANCHOR_STEP = 16;
    const float DIAGONAL = 1.4142135f;
    /// <summary>
    /// The first four steps are east, north, west and south; d and d+2 are opposites. The last four
    /// steps are diagonals.
    /// </summary>
    static readonly int[] StepX = { 1, 0, -1, 0, 1, -1, -1, 1 };
    static readonly int[] StepY = { 0, 1, 0, -1, 1, 1, -1, -1 };

    readonly Func<Vector2, Vector2, bool> blocked;
    /// <summary>
    /// These are per-cell bit masks: bit 0 is the east edge and bit 1 is the north edge. A separate
    /// known mask lets a blocked answer be cached too.
    /// </summary>
    readonly byte[] edgeKnown = new byte[COUNT];
    readonly byte[] edgeOpen = new byte[COUNT];
    readonly float[] cost = new float[COUNT];
    readonly int[] parent = new int[COUNT];
    /// <summary>
    /// Stamping with the search counter marks cells without clearing arrays between searches.
    /// </summary>
    readonly int[] seen = new int[COUNT];
    readonly int[] closed = new int[COUNT];
    /// <summary>
    /// Each expansion pushes at most 8 entries, plus the start. Push drops anything beyond this.
    /// </summary>
    readonly int[] heapNode = new int[MAX_EXPANSIONS * 8 + 16];
    readonly float[] heapKey = new float[MAX_EXPANSIONS * 8 + 16];
    readonly List<Vector2> points = new List<Vector2>(256);
    int heapCount;
    int search;
    int originX;
    int originY;
    int goalX;
    int goalY;
    bool anchored;

    public bool Reached { get; private set; }
    public bool Straight { get; private set; }
    public bool Complete { get; private set; }

    public GuidanceRoute(Func<Vector2, Vector2, bool> blocked) => this.blocked = blocked;

    public void Forget()
    {
        Array.Clear(edgeKnown, 0, COUNT);
        Array.Clear(edgeOpen, 0, COUNT);
    }

    public void Find(Vector2 from, Vector2 to, List<Vector2> corners)
    {
        corners.Clear();
        corners.Add(from);
        Reached = false;
        Straight = true;
        Complete = true;
        // With no blocking test, the route is the straight segment.
        if (blocked == null)
        {
            corners.Add(to);
            return;
        }
        Anchor(from);
        // The start is clamped into the window, which Anchor has centred on it.
        int startX = Mathf.Clamp(Mathf.FloorToInt(from.x / CELL) - originX, 0, SIZE - 1);
        int startY = Mathf.Clamp(Mathf.FloorToInt(from.y / CELL) - originY, 0, SIZE - 1);
        int targetX = Mathf.FloorToInt(to.x / CELL) - originX;
        int targetY = Mathf.FloorToInt(to.y / CELL) - originY;
        goalX = Mathf.Clamp(targetX, 0, SIZE - 1);
        goalY = Mathf.Clamp(targetY, 0, SIZE - 1);
        // This is false when the target lies outside the window and the goal cell is only its
        // clamped edge.
        bool targetOnRoute = targetX == goalX && targetY == goalY;
        int start = startY * SIZE + startX;
        int goal = Search(start, goalY * SIZE + goalX);
        // Reaching a clamped goal cell does not count as reaching the target.
        if (!targetOnRoute) Reached = false;
        // No step was taken: either both points share a cell, or nothing explored was nearer.
        if (goal == start)
        {
            Complete = (to - from).sqrMagnitude <= NEAR * NEAR || !blocked(from, to);
            if (Complete) corners.Add(to);
            return;
        }
        Straight = false;
        // The search returns its closest explored cell when the target cannot connect, so the
        // user is never blind: better to point at the way around than at nothing at all.
        points.Clear();
        // This walks the parent chain back from goal. The start cell's centre is replaced by the
        // exact from point.
        for (int node = goal; node != start; node = parent[node])
            points.Add(Centre(node % SIZE, node / SIZE));
        points.Add(from);
        points.Reverse();
        Vector2 end = points[points.Count - 1];
        // Complete when the target was reached, the end is within 3 cells of the target, or the
        // line to it is clear.
        Complete = Reached || (to - end).sqrMagnitude <= NEAR * NEAR || !blocked(end, to);
        if (Complete) points.Add(to);
        Pull(corners);
    }

    /// Keep only the waypoints that cannot be skipped along an unblocked chord, so the drawn
    /// route follows the corners of the grid path instead of every grid step.
    void Pull(List<Vector2> corners)
    {
        int last = points.Count - 1;
        for (int i = 0; i < last;)
        {
            int next = i + 1;
            while (next < last && !blocked(points[i], points[next + 1])) next++;
            corners.Add(points[next]);
            i = next;
        }
    }

    /// Recentre the search window on the player in steps of ANCHOR_STEP cells and discard
    /// passability learned around the old one.
    void Anchor(Vector2 from)
    {
        // For example, from.x = 100 gives cell 312; (312 - 128) / 16 floors to 11, so originX =
        // 176. The player then sits at window column 136, always in 128..143.
        int x = Mathf.FloorToInt((Mathf.FloorToInt(from.x / CELL) - SIZE / 2f) / ANCHOR_STEP) * ANCHOR_STEP;
        int y = Mathf.FloorToInt((Mathf.FloorToInt(from.y / CELL) - SIZE / 2f) / ANCHOR_STEP) * ANCHOR_STEP;
        if (anchored && x == originX && y == originY) return;
        anchored = true;
        originX = x;
        originY = y;
        Forget();
    }

    Vector2 Centre(int x, int y) => new Vector2((originX + x + .5f) * CELL, (originY + y + .5f) * CELL);

    float Remaining(int x, int y)
    {
        int dx = Mathf.Abs(goalX - x), dy = Mathf.Abs(goalY - y);
        // This is the octile distance; dx = 3 and dy = 1 give 3.414.
        return Mathf.Max(dx, dy) + (DIAGONAL - 1f) * Mathf.Min(dx, dy);
    }

    /// A* with walkability. Diagonals go only through the two orthogonal cells they separate, so
    /// the path auto-routes around a blocked cell instead of cutting its corner or ignoring it.
    int Search(int start, int goal)
    {
        search++;
        heapCount = 0;
        cost[start] = 0;
        seen[start] = search;
        parent[start] = start;
        // If the goal is never closed, the explored cell with the smallest remaining distance is
        // returned.
        int closest = start, closed_ = 0;
        float closestRemaining = Remaining(start % SIZE, start / SIZE);
        Push(start, closestRemaining);
        while (heapCount > 0)
        {
            int node = Pop();
            // A cell may be pushed more than once, and stale entries are skipped here.
            if (closed[node] == search) continue;
            closed[node] = search;
            if (node == goal)
            {
                Reached = true;
                return goal;
            }
            int x = node % SIZE, y = node / SIZE;
            float remaining = Remaining(x, y);
            if (remaining < closestRemaining)
            {
                closestRemaining = remaining;
                closest = node;
            }
            // After 6000 expansions the search gives up and returns the closest cell.
            if (++closed_ > MAX_EXPANSIONS) break;
            for (int d = 0; d < 8; d++)
            {
                int nx = x + StepX[d], ny = y + StepY[d];
                // The uint cast also rejects negative coordinates.
                if ((uint)nx >= SIZE || (uint)ny >= SIZE) continue;
                int next = ny * SIZE + nx;
                if (closed[next] == search) continue;
                // The edge must be open before the step is considered, and diagonals go through
                // OpenDiagonal.
                if (d < 4 ? !Open(x, y, d) : !OpenDiagonal(x, y, StepX[d], StepY[d])) continue;
                float g = cost[node] + (d < 4 ? 1f : DIAGONAL);
                // The neighbour is kept only when this path to it is strictly cheaper.
                if (seen[next] == search && g >= cost[next]) continue;
                seen[next] = search;
                cost[next] = g;
                parent[next] = node;
                Push(next, g + Remaining(nx, ny));
            }
        }
        return closest;
    }

    bool OpenDiagonal(int x, int y, int dx, int dy)
    {
        // A diagonal needs all four edges of the square it crosses to be open.
        int horizontal = dx > 0 ? 0 : 2, vertical = dy > 0 ? 1 : 3;
        return Open(x, y, horizontal) && Open(x, y, vertical) &&
               Open(x + dx, y, vertical) && Open(x, y + dy, horizontal);
    }

    /// Probes are cached per edge: each cell stores its east (bit 0) and north (bit 1) edges, so
    /// both cells of an edge share one answer.
    bool Open(int x, int y, int direction)
    {
        int nx = x + StepX[direction], ny = y + StepY[direction];
        // Edges leaving the window count as blocked.
        if ((uint)nx >= SIZE || (uint)ny >= SIZE) return false;
        int bit = direction;
        // West and south edges are stored as the east or north edge of the neighbouring cell.
        if (direction >= 2)
        {
            x = nx;
            y = ny;
            bit = direction - 2;
        }
        int i = y * SIZE + x;
        byte mask = (byte)(1 << bit);
        if ((edgeKnown[i] & mask) == 0)
        {
            edgeKnown[i] |= mask;
            if (!blocked(Centre(x, y), Centre(x + StepX[bit], y + StepY[bit])))
                edgeOpen[i] |= mask;
        }
        return (edgeOpen[i] & mask) != 0;
    }

    void Push(int node, float key)
    {
        // When the heap is full, the push is dropped and that neighbour is not explored from here.
        if (heapCount >= heapNode.Length) return;
        int index = heapCount++;
        while (index > 0)
        {
            int parent = (index - 1) >> 1;
            if (heapKey[parent] <= key) break;
            heapNode[index] = heapNode[parent];
            heapKey[index] = heapKey[parent];
            index = parent;
        }
        heapNode[index] = node;
        heapKey[index] = key;
    }

    int Pop()
    {
        // Pop must only be called while heapCount is above zero, as in Search.
        int result = heapNode[0];
        int count = --heapCount;
        int node = heapNode[count];
        float key = heapKey[count];
        int index = 0;
        while (true)
        {
            int child = index * 2 + 1;
            if (child >= heapCount) break;
            if (child + 1 < heapCount && heapKey[child + 1] < heapKey[child]) child++;
            if (heapKey[child] >= key) break;
            heapNode[index] = heapNode[child];
            heapKey[index] = heapKey[child];
            index = child;
        }
        heapNode[index] = node;
        heapKey[index] = key;
        return result;
    }
}
