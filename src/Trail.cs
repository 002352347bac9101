/*
 * Shows one tile's face for a moment and destroys itself after 0.3 seconds.
 */
using UnityEngine;

public class Trail : MonoBehaviour
{
    public Sprite[] tileSprite;

    public void setup(int col_id)
    {
        GetComponent<SpriteRenderer>().sprite = tileSprite[col_id];
        Destroy(gameObject, 0.3f);
    }
}
