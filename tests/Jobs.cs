/*
 * Checks each feature of the game end to end by driving it through the Play helpers: play or board
 * starts a level, move and use_tool send clicks and let frames run, and at, predicted and texts
 * read the result back. Each test asserts on the static game state in GV, PlayController, Tile and
 * TopBar, so tests run one at a time and every test starts its own scene. J9 and J12 briefly
 * redirect Console to read the sound and music lines.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// One short test a job of GAME.md.
/// </summary>
public class Jobs : Play
{
    [Fact]
    public void J1_mission_lays_out_its_level_and_starts_on_a_click()
    {
        // Runs every mission, levels 0 to max_level inclusive; max_level + 1 is the random game.
        for (int level = 0; level <= GV.max_level; level++)
        {
            // The goal panel is left open, so the paused state and the panel can be checked before
            // the first click.
            play(level, close_goal: false);
            for (int i = 0; i < 8; i++)
                for (int j = 0; j < 8; j++)
                {
                    // The first 8 characters of a row hold the tiles: 'X' expects id 7 and a digit
                    // d expects d - 1, so "0" means empty (-1) and "4" means id 3.
                    string row = GV.level_str[level, i], v = row.Substring(j, 1);
                    Assert.Equal(v == "X" ? 7 : int.Parse(v) - 1, at(i, j));
                    // A row longer than 8 has a second block of 8 after index 8; a character other
                    // than '0' at j + 9 cages the tile at column j, as in "11000001 10000000",
                    // which cages (0, 0).
                    if (v != "0")
                        Assert.Equal(row.Length > 8 && row[j + 9] != '0', PlayController.grid[i, j].GetComponent<Tile>().cagePrefab.activeSelf);
                }
            Assert.Contains(texts(), t => t.StartsWith(TopBar.goal()));
            Assert.Equal(GV.STATE.paused, GV.state);
            Assert.Single(Object.FindObjectsOfType<GoalPanel>());
            Assert.NotEmpty(predicted());

            // Any cell click starts play; (3, 3) is arbitrary.
            Program.click_cell(3, 3);
            Assert.Equal(GV.STATE.play, GV.state);
            // A tenth of a second lets the panel be destroyed before it is counted.
            Host.run(0.1f);
            Assert.Empty(Object.FindObjectsOfType<GoalPanel>());
        }
    }

    [Fact]
    public void J2_tutorial_predicts_two_2s_then_three_3s()
    {
        play(0);
        Assert.Equal(new[] { (1, 5, "2"), (2, 6, "2") }, predicted());
        // Sliding the tile at (7, 1) to (6, 1) ends the first move, so the two predicted 2s land.
        move(7, 1, 6, 1);
        Assert.Equal(2, at(2, 6));  //  The landing 2s fused with the 2 at (1, 6).
        // Predictions come sorted by cell, so the order here is row first, then column.
        Assert.Equal(new[] { (3, 3, "3"), (4, 2, "3"), (4, 4, "3") }, predicted());
    }

    [Fact]
    public void J3_random_game_starts_with_seven_tiles_and_plays_at_once()
    {
        // Any level past max_level is the random game, which has no goal panel to close.
        play(GV.max_level + 1);
        Assert.Equal(7, Object.FindObjectsOfType<Tile>().Length);
        Assert.Equal(7, PlayController.filled_cells);
        Assert.Equal(GV.STATE.play, GV.state);
        Assert.Equal(3, predicted().Length);
        Assert.Equal(-1, at(0, 0));     //  Unset prediction slots once put a 1 here on every start.
    }

    [Fact]
    public void J4_slide_moves_the_selected_tile_leaving_a_trail()
    {
        // Level 1 with 40 moves and a target of 1; the "4" at (7, 0) is a tile with id 3.
        board(1, 40, 1, "00000000", "00000000", "00000000", "00000000", "00000000", "00000000", "00000000", "40000000");
        Program.click_cell(7, 0);
        Assert.Equal((7, 0), (Tile.selected_i, Tile.selected_j));
        // After the first click has selected the tile, a second click on an empty cell starts the
        // slide; 0.2 seconds in, the tile is still moving and its trail is shown.
        Program.click_cell(2, 5);
        Host.run(0.2f);
        Assert.NotEmpty(Object.FindObjectsOfType<Trail>());
        Program.settle();
        Assert.Equal(3, at(2, 5));
        Assert.Equal(-1, at(7, 0));
        Assert.Equal(1, GV.num_moves);
    }

    [Fact]
    public void J5_three_touching_fuse_and_a_combo_shows()
    {
        board(1, 40, 1, combo_board);
        // The 1 from (1, 7) joins (1, 0) to (1, 2), and the four 1s fuse into a 2 at (1, 3); that
        // 2 touches the 2s at (0, 3) and (0, 4), and the three fuse into a 3 at (1, 3).
        move(1, 7, 1, 3);
        Assert.Equal(2, at(1, 3));
        Assert.Equal(new[] { -1, -1, -1 }, new[] { at(1, 0), at(0, 3), at(0, 4) });
        Assert.Contains("Combo x2", texts());
        Assert.Equal(2, GV.curr_max_combo);
        // Chain number times the square of group size times tile value: 1 × 4² × 1² = 16 for the
        // four 1s and 2 × 3² × 2² = 72 for the three 2s, 88 in all.
        Assert.Equal(1 * (4 * 1) * (4 * 1) + 2 * (3 * 2) * (3 * 2), GV.score);  //  The second chain counts twice.
    }

    [Fact]
    public void J6_new_tiles_land_on_the_predicted_cells()
    {
        board(1, 40, 1, "00000000", "00000000", "00000000", "00000000", "00000000", "00000000", "00000000", "40000000");
        // Predictions are read before the move, because placing them shows a fresh set.
        var shown = predicted();
        move(7, 0, 7, 7);
        foreach (var (i, j, v) in shown)
            Assert.Equal(int.Parse(v) - 1, at(i, j));
        // One moved tile plus one per prediction; the test expects that no group fused.
        Assert.Equal(1 + shown.Length, PlayController.filled_cells);
        Assert.NotEmpty(predicted());
    }

    [Fact]
    public void J7_earned_tools_fly_to_the_first_free_slots_and_vanish_when_none_is_free()
    {
        board(1, 40, 1, combo_board);
        // This move earns two tools, which go to slots 0 and 1.
        move(1, 7, 1, 3);
        Assert.NotNull(PlayController.tools[0]);
        Vector3 p = PlayController.tools[1].transform.position;
        Assert.Equal((PlayController.cell_x[1], Program.tool_row), (p.x, p.y));
        move(5, 7, 5, 3);   //  Two more tools, one slot.
        // Only slot 2 is free: one new tool fills it and the other vanishes, leaving 3.
        Assert.Equal(3, Object.FindObjectsOfType<Tool>().Length);
        Assert.NotNull(PlayController.tools[2]);
    }

    [Fact]
    public void J8_plus_one_and_remove_act_on_a_tile()
    {
        board(1, 40, 1, combo_board);
        move(1, 7, 1, 3);
        int moves = GV.num_moves;
        // Kind 0 is the +1 tool; it raises the 3 (id 2) at (1, 3) to id 3.
        use_tool(0, 0);
        Program.click_cell(1, 3);
        Program.settle();
        Assert.Equal(3, at(1, 3));
        // Kind 2 removes the tile.
        use_tool(1, 2);
        Program.click_cell(1, 3);
        Program.settle();
        Assert.Equal(-1, at(1, 3));
        // Each tool use counts as a move.
        Assert.Equal(moves + 2, GV.num_moves);
        Assert.Null(PlayController.tools[0]);
        Assert.Null(PlayController.tools[1]);
    }

    [Fact]
    public void J9_a_won_mission_ends_with_dance_sound_and_panel()
    {
        var out_ = new StringWriter();
        Console.SetOut(out_);
        // Two 6s at (0, 3) and (0, 4) and one at (2, 6); moving it to (0, 5) fuses three 6s into
        // the one 7 that level 1's target of 1 needs.
        board(1, 40, 1, "00066000", "00000000", "00000060");
        move(2, 6, 0, 5);
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        Assert.Equal(GV.STATE.win, GV.state);
        Assert.Contains("sound: win", out_.ToString());
        Assert.Contains(texts(), t => t.Contains("You win!") && t.Contains("Score " + GV.score));
        Transform t7 = PlayController.grid[0, 5].transform;
        // Ten steps of 0.05 seconds; more than one distinct height means the 7 at (0, 5) is
        // dancing.
        Assert.True(Enumerable.Range(0, 10).Select(k => { Host.run(0.05f); return t7.position.y; }).Distinct().Count() > 1);
    }

    [Fact]
    public void J10_caged_tile_cannot_be_picked_and_is_freed_by_a_fusion()
    {
        play(3);
        // Level 3 cages the tile at (2, 1), so clicking it selects nothing.
        Program.click_cell(2, 1);
        Assert.Equal(-1, Tile.selected_i);
        // The test expects the fusion at (2, 3) to free the caged tile and clear its cell.
        move(7, 0, 2, 3);
        Assert.Equal(1, GV.num_unlocks);
        Assert.Equal(-1, at(2, 1));
    }

    [Fact]
    public void J11_top_bar_keeps_score_moves_and_goal_current()
    {
        play(1);
        move(7, 1, 7, 0);
        // The top bar needs a frame to show the new values.
        Host.run(0.1f);
        Assert.Contains("Score " + GV.score, texts());
        Assert.Contains("Moves 1 / " + GV.tgt_moves, texts());
        Assert.Contains(TopBar.goal() + ": " + GV.num_sevens + " / " + GV.tgt_sevens, texts());
    }

    [Fact]
    public void J12_music_stops_in_play_and_main_returns_when_the_board_is_left()
    {
        var out_ = new StringWriter();
        Console.SetOut(out_);
        play(1);
        move(7, 1, 7, 0);
        // Leaving the board must bring the main music back as the last line written.
        Host.new_scene();
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        string said = out_.ToString();
        Assert.True(said.IndexOf("music: off") < said.IndexOf("sound: slide"));
        Assert.EndsWith("music: main" + Environment.NewLine, said);
    }
}
