/*
 * A lock shown on a tool slot; remove only destroys its object.
 */
using UnityEngine;

public class ToolLock : MonoBehaviour
{
    public void remove()
    {
        Destroy(gameObject);
    }
}
