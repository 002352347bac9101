/*
 * Redraws the top bar texts every frame from GV: the score, the moves against any move limit, and
 * the goal with its progress.
 */
using UnityEngine;
using UnityEngine.UI;

public class TopBar : MonoBehaviour
{
    public Text score_text, moves_text, goal_text;

    string goal_str = "";

    public void setup()
    {
        // The goal words are stored once here, so setup must run after GV's targets are set; the
        // progress after them is worked out anew each frame.
        goal_str = goal();
    }

    /// <summary>
    /// The mission's goal in words; the goal panel shows it too.
    /// </summary>
    public static string goal()
    {
        if (GV.level_type == 1)
            return "Make " + GV.tgt_sevens + " seven(s)";
        if (GV.level_type == 2)
            return "Reach " + GV.tgt_score + " points";
        if (GV.level_type == 3)
            return "Free " + GV.tgt_unlocks + " caged tiles";
        return "Survive " + GV.tgt_moves + " moves";
    }

    void Update()
    {
        score_text.text = "Score " + GV.score;
        moves_text.text = "Moves " + GV.num_moves + (GV.tgt_moves > 0 ? " / " + GV.tgt_moves : "");

        string progress = "";
        // The first nonzero target picks the progress: with tgt_sevens 1 and none made yet, it
        // shows ": 0 / 1".
        if (GV.tgt_sevens > 0)
            progress = ": " + GV.num_sevens + " / " + GV.tgt_sevens;
        else if (GV.tgt_score > 0)
            progress = ": " + GV.score + " / " + GV.tgt_score;
        else if (GV.tgt_unlocks > 0)
            progress = ": " + GV.num_unlocks + " / " + GV.tgt_unlocks;
        goal_text.text = goal_str + progress;
    }
}
