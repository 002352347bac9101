/*
 * Pins down the rules the jobs rely on: paths around walls, fusion sizes and the tools they earn,
 * what happens to predictions, when tool slots open, each tool's edge cases, and how missions and
 * the random game end. Like Jobs, each test builds a board with the Play helpers, clicks through a
 * move and then reads the grid, counters and state.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// The rules the jobs rest on.
/// </summary>
public class Rules : Play
{
    [Fact]
    public void slide_without_a_free_path_stays_and_counts_and_one_bends_round_walls_on_a_shortest_path()
    {
        // Walls at (0, 1) and (1, 0) seal off (0, 0), and column 2 is walled from row 2 to row 6;
        // the tiles are 4s (id 3) at (4, 0) and (4, 4).
        board(1, 40, 1, "0X000000", "X0000000", "00X00000", "00X00000", "40X04000", "00X00000", "00X00000");
        // (0, 0) cannot be reached, so the tile stays where it was but the move is still counted.
        move(4, 0, 0, 0);
        Assert.Equal(3, at(4, 0));
        Assert.Equal(1, GV.num_moves);

        GameObject t = PlayController.grid[4, 0];
        var cells = new HashSet<(int, int)>();
        // The tile stays selected after the failed move, so one click sends it on to (4, 3), where
        // it sits beside the other 4 without fusing.
        Program.click_cell(4, 3);
        // Each frame of the slide adds the cell the tile is over, so the set holds the tile's
        // path.
        while (GV.state == GV.STATE.animating && Program.on_board(t.transform, out int i, out int j))
        {
            cells.Add((i, j));
            Host.run(Host.step);
        }
        Assert.Equal(3, at(4, 3));
        // Via row 1: (4,1), (3,1), (2,1), (1,1), (1,2), (1,3), (2,3), (3,3), (4,3); (1, 0) is a
        // wall, so column 0 is no shortcut.
        Assert.Equal(10, cells.Count);  //  Round the wall of Xs by row 1 or row 7: 9 steps.
        // The path never crosses the wall in column 2.
        Assert.DoesNotContain(cells, c => c.Item2 == 2 && c.Item1 >= 2 && c.Item1 <= 6);
    }

    [Fact]
    public void three_fuse_without_a_tool_four_earn_one_and_sevens_never_fuse()
    {
        board(1, 40, 3, "11000001", "00000000", "00000000", "00000000", "11100001", "00000000", "00000000", "77000007");
        // Three 1s in row 0 make a 2 but earn no tool.
        move(0, 7, 0, 2);
        Assert.Equal(1, at(0, 2));
        Assert.Null(PlayController.tools[0]);
        // Four 1s in row 4 make a 2 and earn a tool.
        move(4, 7, 4, 3);
        Assert.Equal(1, at(4, 3));
        Assert.NotNull(PlayController.tools[0]);
        // The three 7s (id 6) in row 7 stay as they are.
        move(7, 7, 7, 2);
        Assert.Equal(new[] { 6, 6, 6 }, new[] { at(7, 0), at(7, 1), at(7, 2) });
    }

    [Fact]
    public void a_filled_prediction_is_dropped_for_a_random_cell_and_unset_slots_place_nothing()
    {
        play(0);
        // The test expects the 2 moved onto (1, 5) to take that predicted cell, the other
        // predicted 2 to land at (2, 6), and the displaced prediction to go to a random cell.
        move(1, 6, 1, 5);   //  Onto the first predicted 2.
        Assert.Equal(1, at(1, 5));
        Assert.Equal(1, at(2, 6));
        Assert.Equal(7, PlayController.filled_cells);
        Assert.NotEqual(0, at(0, 0));   //  An unset slot once read as a 1 predicted at (0, 0).
    }

    [Fact]
    public void a_slot_opens_at_move_20()
    {
        // Walls seal off (0, 0); the only tile is a 5 at (7, 7).
        board(1, 40, 1, "0X000000", "X0000000", "00000000", "00000000", "00000000", "00000000", "00000000", "00000005");
        Program.click_cell(7, 7);
        for (int k = 1; k <= 20; k++)
        {
            Assert.Equal(5, Object.FindObjectsOfType<ToolLock>().Length);
            // Each click aims the selected tile at the sealed cell, so it never moves, yet each
            // click counts as a move.
            Program.click_cell(0, 0);
            Program.settle();
        }
        // After move 20, one lock opens: four slots, and the new one is empty.
        Assert.Equal(4, Object.FindObjectsOfType<ToolLock>().Length);
        Assert.Null(PlayController.tools[3]);
        Assert.Equal(4, PlayController.num_tools);
    }

    [Fact]
    public void plus_one_on_a_7_and_minus_one_on_a_1_do_nothing()
    {
        // A target of 9 keeps the game going; the appended rows add a 7 at (7, 0), and (5, 0)
        // holds a 1.
        board(1, 40, 9, combo_board.Append("00000000").Append("70000000").ToArray());
        move(1, 7, 1, 3);
        int moves = GV.num_moves;
        use_tool(0, 0);
        Program.click_cell(7, 0);
        use_tool(0, 1);
        Program.click_cell(5, 0);
        Program.settle();
        // Neither tile changes, no move is counted and slot 0 stays selected.
        Assert.Equal((6, 0, moves, 0), (at(7, 0), at(5, 0), GV.num_moves, PlayController.selected_tool_slot));
    }

    [Fact]
    public void the_jumper_jumps_anywhere_once_and_then_no_tool_is_active()
    {
        // Walls at (6, 7) and (7, 6) seal off (7, 7), which only a jump can reach.
        board(1, 40, 9, combo_board.Append("0000000X").Append("000000X0").ToArray());
        move(1, 7, 1, 3);
        use_tool(0, 3);
        move(5, 0, 7, 7);
        Assert.Equal(0, at(7, 7));
        Assert.Equal((-1, -1), (PlayController.selected_tool_slot, PlayController.selected_tool_id));
        move(5, 1, 3, 1);   //  A plain slide now.
        Assert.Equal(0, at(3, 1));
        Assert.Null(PlayController.tools[0]);
    }

    [Fact]
    public void each_goal_wins_and_the_move_limit_or_a_full_board_loses()
    {
        GV.STATE end(int level, int moves, int target, string[] rows, int i, int j, int to_i, int to_j)
        {
            board(level, moves, target, rows);
            move(i, j, to_i, to_j);
            return GV.state;
        }
        // Row 0 of the caged board cages the 1 at (0, 0). In the full board no two equal tiles
        // touch, and (0, 0) and (0, 1) are left empty.
        string[] ones = { "11000001" }, caged = { "11000001 10000000" }, full = new string[8];
        for (int r = 0; r < 8; r++)
            full[r] = r % 2 == 0 ? "56565656" : "65656565";
        full[0] = "00565656";
        // On level 0 with a target of 0, the one allowed move wins even though it fuses nothing.
        Assert.Equal(GV.STATE.win, end(0, 1, 0, ones, 0, 7, 0, 5));
        // Level 1: three 6s make the one 7 needed.
        Assert.Equal(GV.STATE.win, end(1, 9, 1, new[] { "66000006" }, 0, 7, 0, 2));
        // The three 1s score 1 × 3² × 1² = 9 under the formula J5 checks, which meets the target
        // of 9.
        Assert.Equal(GV.STATE.win, end(2, 9, 9, ones, 0, 7, 0, 2));
        // Level 3: the fusion takes in the caged 1 and frees it, meeting an unlock target of 1.
        Assert.Equal(GV.STATE.win, end(3, 9, 1, caged, 0, 7, 0, 2));
        // With a limit of 1 move, a move that fuses nothing loses.
        Assert.Equal(GV.STATE.lose, end(1, 1, 1, ones, 0, 7, 0, 5));
        // The test expects the new tiles to fill the board after the 6 moves into (0, 0), which
        // loses.
        Assert.Equal(GV.STATE.lose, end(1, 9, 1, full, 1, 0, 0, 0));
    }

    [Fact]
    public void a_random_game_ends_when_the_board_is_full()
    {
        play(GV.max_level + 1);
        // The 500 cap ends the loop even if the game never ends.
        for (int k = 0; k < 500 && GV.state == GV.STATE.play; k++)
        {
            //  Any empty cell with a tile beside it that can be picked.
            var (i, j, e_i, e_j) = (from a in Enumerable.Range(0, 8) from b in Enumerable.Range(0, 8) where at(a, b) == -1
                                    from d in new[] { (-1, 0), (1, 0), (0, -1), (0, 1) }
                                    let n_i = a + d.Item1 let n_j = b + d.Item2
                                    where n_i >= 0 && n_i < 8 && n_j >= 0 && n_j < 8 && at(n_i, n_j) >= 0 && at(n_i, n_j) < 7
                                          && !PlayController.grid[n_i, n_j].GetComponent<Tile>().cagePrefab.activeSelf
                                    select (n_i, n_j, a, b)).First();
            // A one-step slide of a tile that is below 7 and not caged; such a move can always be
            // made while any cell is empty.
            move(i, j, e_i, e_j);
        }
        Assert.Equal(PlayController.total_cells, PlayController.filled_cells);
        // The random game reports win when the board fills, and shows "Game over".
        Assert.Equal(GV.STATE.win, GV.state);
        Assert.Contains(texts(), t => t.StartsWith("Game over"));
    }
}
