using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Plays the game as the example does: its scene, clicks on cells and tools, frames until the move is done.
/// </summary>
public class Play
{
    static readonly string[,] own_rows = (string[,])GV.level_str.Clone();
    static readonly int[,] own_tgt = (int[,])GV.level_tgt.Clone();

    /// <summary>
    /// Starts a level with its own data, as the level menu would; a mission's goal panel is clicked away.
    /// </summary>
    protected static void play(int level, int seed = 1, bool close_goal = true)
    {
        GV.level = level;
        Random.InitState(seed);
        Program.scene();
        Host.run(8);
        if (close_goal && level <= GV.max_level)
            Program.click_cell(0, 0);
    }

    /// <summary>
    /// Starts a mission on the board given (missing rows empty) with its move limit and target.
    /// </summary>
    protected static void board(int level, int moves, int target, params string[] rows)
    {
        GV.level_str = (string[,])own_rows.Clone();
        GV.level_tgt = (int[,])own_tgt.Clone();
        for (int i = 0; i < 8; i++)
            GV.level_str[level, i] = i < rows.Length ? rows[i] : "00000000";
        GV.level_tgt[level, 0] = moves;
        GV.level_tgt[level, 1] = target;
        play(level);
        GV.level_str = (string[,])own_rows.Clone();
        GV.level_tgt = (int[,])own_tgt.Clone();
    }

    protected static void move(int i, int j, int to_i, int to_j)
    {
        Program.click_cell(i, j);
        Program.click_cell(to_i, to_j);
        Program.settle();
    }

    /// <summary>
    /// Clicks tool slot, giving its tool the kind wanted (earned tools come in random kinds).
    /// </summary>
    protected static void use_tool(int slot, int kind)
    {
        PlayController.tools[slot].GetComponent<Tool>().id = kind;
        Program.click(PlayController.cell_x[slot], Program.tool_row);
    }

    /// <summary>
    /// The tile id at a cell, -1 when empty.
    /// </summary>
    protected static int at(int i, int j)
    {
        GameObject g = PlayController.grid[i, j];
        return g == null ? -1 : g.GetComponent<Tile>().col_id;
    }

    /// <summary>
    /// The predictions shown on the board: cell and value.
    /// </summary>
    protected static (int, int, string)[] predicted()
    {
        return Object.FindObjectsOfType<PredTile>()
            .Select(p => Program.on_board(p.transform, out int i, out int j) ? (i, j, p.GetComponent<SpriteRenderer>().sprite.name) : (-1, -1, ""))
            .Where(p => p.Item1 >= 0).OrderBy(p => p).ToArray();
    }

    protected static string[] texts()
    {
        return Object.FindObjectsOfType<UnityEngine.UI.Text>().Select(t => t.text)
            .Concat(Object.FindObjectsOfType<TextMesh>().Select(t => t.text)).ToArray();
    }

    //  Two moves, each a group of four 1s at (r, 3) and then a combo with the two 2s above: two tools a move.
    protected static readonly string[] combo_board =
    {
        "00022000",
        "11100001",
        "00000000",
        "00000000",
        "00022000",
        "11100001",
    };
}
