/*
 * Marker for one predicted tile: it shows that tile's sprite at a board cell, with the attached
 * cage shown when the tile will be locked, and pulses in size until hidden. PlayController keeps
 * six of these and calls show and hide as predictions are made and consumed. Hiding parks it above
 * the board at y = 22 and stops the pulse.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PredTile : MonoBehaviour
{
    public Sprite[] tileSprite;
    public GameObject cagePrefab;

    static Vector3 hidepos;
    SpriteRenderer ren;

    bool is_pulsing;
    Vector3 org_scale;

    float z = 0.3f;  //  To bury it a little bit...

    // Use this for initialization
    void Start()
    {
        ren = GetComponent<SpriteRenderer>();
        // Every marker writes the same static park position.
        hidepos = new Vector3(0, 22, z);

        org_scale = transform.localScale;
        is_pulsing = false;
        hide();
    }

    public void show(int col_id, int idx_i, int idx_j, bool is_locked)
    {
        ren.sprite = tileSprite[col_id];

        if (is_locked)
            cagePrefab.SetActive(true);
        else
            cagePrefab.SetActive(false);

        float x = PlayController.cell_x[idx_j];
        float y = PlayController.cell_y[idx_i];

        transform.position = new Vector3(x, y, z);

        // The flag keeps one pulse coroutine per marker; starting it by name lets hide stop it by
        // name.
        if (is_pulsing == false)
        {
            is_pulsing = true;
            StartCoroutine("pulsing");
        }
    }

    public void hide()
    {
        transform.position = hidepos;
        if (is_pulsing == true)
        {
            is_pulsing = false;
            StopCoroutine("pulsing");
        }
    }

    /// <summary>
    /// Scales between 0.5 and 0.8 of the original size in steps of 0.015 every 0.02 s, about 20
    /// steps each way, until stopped.
    /// </summary>
    IEnumerator pulsing()
    {
        int steps = 20;

        float start_scale = 0.5f;
        float end_scale = 0.8f;
        float scale_step = (end_scale - start_scale) / steps;

        while (true)
        {
            for (float s = start_scale; s < end_scale; s += scale_step)
            {
                transform.localScale = org_scale * s;
                yield return new WaitForSeconds(0.02f);
            }

            for (float s = end_scale; s > start_scale; s -= scale_step)
            {
                transform.localScale = org_scale * s;
                yield return new WaitForSeconds(0.02f);
            }
        }
    }
}
