/// <summary>
/// The game's shared values, kept across scenes, and the missions' data.
/// </summary>
public static class GV
{
    public enum STATE { paused, play, animating, win, lose }
    public static STATE state;

    public static int level;
    public static int max_level = 3;    //  Levels 0 to max_level are missions; max_level + 1 is a random game.

    public static int score, num_moves, num_sevens, num_unlocks, curr_max_combo;
    public static int tgt_score, tgt_moves, tgt_sevens, tgt_unlocks;
    public static int level_type;

    //  8 rows a level: 0 is empty, 1 to 7 a value, X the X tile; lock flags may follow from num_cols + 1.
    public static string[,] level_str =
    {
        {   //  0: the tutorial, survive the moves; the cells of its scripted predictions stay empty.
            "00000000",
            "00000020",
            "00000000",
            "00000000",
            "00030000",
            "00000000",
            "10100000",
            "01000000",
        },
        {   //  1: make a seven.
            "00000000",
            "0X000000",
            "00000000",
            "00066000",
            "00000000",
            "20000060",
            "00000000",
            "01000300",
        },
        {   //  2: reach a score.
            "00000000",
            "00000000",
            "00005500",
            "00440000",
            "00000000",
            "40000000",
            "000000X0",
            "00000000",
        },
        {   //  3: free caged tiles.
            "00000000",
            "00000000",
            "02200000 01000000",
            "00000000",
            "00000000",
            "00330000 00100000",
            "00000000",
            "20000003",
        },
    };

    //  The move limit and the goal's target a level.
    public static int[,] level_tgt = { { 15, 0 }, { 40, 1 }, { 30, 1000 }, { 30, 2 } };
}
