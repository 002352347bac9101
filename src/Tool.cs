using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Tool : MonoBehaviour
{
    public Sprite[] toolSprite;
    public int id;  //  0 = +1, 1 = -1, 2 = remove, 3 = jumper.

    int slot = -1;

    /// <summary>
    /// A random kind, flying from where it was earned to its slot under the board.
    /// </summary>
    public void init(int slot)
    {
        this.slot = slot;
        id = Random.Range(0, 4);
        GetComponent<SpriteRenderer>().sprite = toolSprite[id];
        StartCoroutine(fly());
    }

    IEnumerator fly()
    {
        Vector3 dest = new Vector3(PlayController.cell_x[slot], PlayController.y_off - PlayController.num_rows * PlayController.t_size, -1f);
        for (int i = 0; i < 20; i++)
        {
            transform.position = Vector3.Lerp(transform.position, dest, 0.25f);
            yield return new WaitForSeconds(0.03f);
        }
        transform.position = dest;
    }

    void OnMouseDown()
    {
        if (GV.state != GV.STATE.play)
            return;

        PlayController.selected_tool_slot = slot;
        PlayController.selected_tool_id = id;
    }

    /// <summary>
    /// When the active tool goes, no tool is active afterwards.
    /// </summary>
    public void remove()
    {
        if (slot == PlayController.selected_tool_slot)
            PlayController.selected_tool_slot = PlayController.selected_tool_id = -1;
        Destroy(gameObject);
    }
}
