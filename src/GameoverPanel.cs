/*
 * At Start, writes the result on its Text: Game over for the random level, otherwise a win or
 * loss, with score and best combo.
 */
using UnityEngine;
using UnityEngine.UI;

public class GameoverPanel : MonoBehaviour
{
    void Start()
    {
        string result = GV.level == GV.max_level + 1 ? "Game over" : GV.state == GV.STATE.win ? "You win!" : "You lose";
        GetComponent<Text>().text = result + " Score " + GV.score + ", best combo " + GV.curr_max_combo;
    }
}
