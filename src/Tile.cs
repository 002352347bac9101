/*
 * A board tile that keeps its grid cell, shows a cage when locked, and answers clicks. While a +1,
 * -1 or remove tool is active, a click applies it through the PlayController and uses the tool up;
 * otherwise an unlocked tile other than X becomes the single selection, held in the static
 * selected_i and selected_j, and wobbles until deselected. setup must run before home, bump or
 * dance, since they place the tile at its cell's coordinates.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Tile : MonoBehaviour
{
    public int col_id;  //  0 to 6 for the values 1 to 7; 7 is the X tile.
    public GameObject cagePrefab;

    public static int selected_i = -1, selected_j = -1;   //  -1 when nothing is selected.

    int idx_i, idx_j;
    bool is_locked;
    Vector3 org_scale;

    void Awake()
    {
        org_scale = transform.localScale;
    }

    public void setup(int idx_i, int idx_j, bool is_locked = false)
    {
        this.idx_i = idx_i;
        this.idx_j = idx_j;
        this.is_locked = is_locked;
        cagePrefab.SetActive(is_locked);
        transform.position = home();
    }

    Vector3 home()
    {
        return new Vector3(PlayController.cell_x[idx_j], PlayController.cell_y[idx_i], 0);
    }

    void OnMouseDown()
    {
        if (GV.state != GV.STATE.play)
            return;

        int tool = PlayController.selected_tool_id;
        if (tool >= 0 && tool <= 2)  //  +1, -1 or remove acts on this tile.
        {
            // +1 is refused on a 7 or an X (col_id 6 or 7), and -1 on a 1 or an X; a refused click
            // returns before consume_active_tool, so the tool stays active.
            if ((tool == 0 && col_id >= 6) || (tool == 1 && (col_id == 0 || col_id == 7)))
                return;

            deselect();
            PlayController pc = FindObjectOfType<PlayController>();
            if (tool == 2)
            {
                close();
                pc.remove_tile(col_id, idx_i, idx_j);
            }
            else
            {
                // The selection statics are set only for the change_tile_val call and are cleared
                // once the tool is used.
                selected_i = idx_i;
                selected_j = idx_j;
                pc.change_tile_val(tool == 0 ? 1 : -1);
            }
            pc.consume_active_tool();
            selected_i = selected_j = -1;
            return;
        }

        if (is_locked || col_id == 7)
            return;

        deselect();
        selected_i = idx_i;
        selected_j = idx_j;
        StartCoroutine("wobble");
    }

    static void deselect()
    {
        if (selected_i != -1)
            PlayController.grid[selected_i, selected_j].GetComponent<Tile>().stop_animation();
        selected_i = selected_j = -1;
    }

    IEnumerator wobble()
    {
        for (int k = 0; ; k++)
        {
            // Alternates between 110% and 90% of the scale from Awake every 0.2 s; stop_animation
            // puts that scale back.
            transform.localScale = org_scale * (k % 2 == 0 ? 1.1f : 0.9f);
            yield return new WaitForSeconds(0.2f);
        }
    }

    public void stop_animation()
    {
        StopCoroutine("wobble");
        transform.localScale = org_scale;
    }

    /// <summary>
    /// A short nudge away from a passing tile: 0 up, 1 down, 2 left, 3 right.
    /// </summary>
    public void bump(int dir)
    {
        StartCoroutine(bumping(dir));
    }

    IEnumerator bumping(int dir)
    {
        float d = 0.1f;
        transform.position = home() + new Vector3(dir == 2 ? -d : dir == 3 ? d : 0, dir == 0 ? d : dir == 1 ? -d : 0, 0);
        yield return new WaitForSeconds(0.1f);
        transform.position = home();
    }

    public void dance()
    {
        StartCoroutine(dancing());
    }

    IEnumerator dancing()
    {
        for (int k = 0; ; k++)
        {
            transform.position = home() + new Vector3(0, k % 2 == 0 ? 0.2f : 0, 0);
            yield return new WaitForSeconds(0.15f);
        }
    }

    /// <summary>
    /// The tile leaves the board; a caged one counts as freed.
    /// </summary>
    public void close()
    {
        if (is_locked)
            GV.num_unlocks++;
        Destroy(gameObject);
    }
}
